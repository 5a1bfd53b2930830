using System;
using System.Data.Odbc;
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
		public void WriteDbRecordInsertsTheRead()
		{
			var db = SetUp();
			string epc = "E2:00:" + Guid.NewGuid().ToString("N");
			db.OpenConnection();
			db.WriteDbRecord(3, 2, epc, "2024-05-06 07:08:09.123");
			db.CloseConnection();

			using (var conn = new OdbcConnection("DSN=RfidConsole"))
			using (var cmd = new OdbcCommand("SELECT reader, antenna, `timestamp` FROM tag_reads WHERE epc = ?", conn))
			{
				cmd.Parameters.AddWithValue("?", epc);
				conn.Open();
				using (var r = cmd.ExecuteReader())
				{
					Assert.True(r.Read());
					Assert.Equal(3, r.GetInt32(0));
					Assert.Equal(2, r.GetInt32(1));
					Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, 123), r.GetDateTime(2));
				}
				cmd.CommandText = "DELETE FROM tag_reads WHERE epc = ?";
				cmd.ExecuteNonQuery();
			}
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
