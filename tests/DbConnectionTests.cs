using System;
using Microsoft.Win32;
using rfid_console;
using Xunit;

namespace Tests
{
	// Needs the DSN "RfidConsole" (table rfid.tag_reads) that .ci/db-setup.sh sets up.
	public class DbConnectionTests
	{
		// The set-up page's steps: user DSN from the registry, its tables, the table's fields.
		static DBConnection SetUp()
		{
			var db = new DBConnection();
			Assert.Contains("RfidConsole", db.EnumUserDSNs(Registry.CurrentUser));
			db.GetSchemaTables("RfidConsole");
			db.GetTableFields("tag_reads");
			Assert.Equal("rfid", db.dbName);
			Assert.Equal(new[] { "reader", "antenna", "epc", "timestamp" }, db.fieldDictionary.Keys);
			db.SetInsertFields("reader", "antenna", "epc", "timestamp");
			return db;
		}

		[Fact]
		public void TestRecordIsCountedThenDeleted()
		{
			// As btnTestDbConnection_Click: write reader 0, antenna 99, reopen, count, delete.
			var db = SetUp();
			db.OpenConnection();
			db.WriteDbRecord(0, 99, "00:00:00:00", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
			db.CloseConnection();
			db.OpenConnection();
			Assert.Equal(1, db.CountTestRecords(0, 99, "00:00:00:00"));
			Assert.Equal(0, db.CountTestRecords(0, 98, "00:00:00:00"));
			db.DeleteTestRecords(0, 99, "00:00:00:00");
			Assert.Equal(0, db.CountTestRecords(0, 99, "00:00:00:00"));
			db.CloseConnection();
		}
	}
}
