/*
 * Stores tag reads in an ODBC table and lists what can be picked for that table. DSN names come
 * from a registry key, and table and column names come from INFORMATION_SCHEMA queries, each run
 * on its own short-lived connection. The record calls all share the one connection field, so
 * OpenConnection must come before them. fieldNames is positional throughout, in the order reader,
 * antenna, epc, timestamp.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using Microsoft.Win32;

namespace rfid_console
{
	/// <summary>
	/// DBConnection
	///		Writes tag reads to a table of an ODBC data source. The DSN, "database;table" and
	///		"reader;antenna;epc;timestamp" field names come from the saved settings.
	/// </summary>
	public class DBConnection
	{
		public string dsnName;
		public string dbName;
		public string tableName;
		public string[] fieldNames;
		public bool dbWritesEnabled;
		// Table name -> database, from the DSN's schema.
		public Dictionary<string, string> dsnDbTableDictionary = new Dictionary<string, string>();
		// Field name -> type name, from the table's schema.
		public Dictionary<string, string> fieldDictionary = new Dictionary<string, string>();

		private const string DSN_KEY = "Software\\ODBC\\ODBC.INI\\ODBC Data Sources";
		private OdbcConnection connection;

		public DBConnection()
		{
			dsnName = Properties.Settings.Default.OdbcDsn;
			// The appended ';' guarantees a second element. "rfid;reads" splits to "rfid",
			// "reads", "". A setting with no ';', such as "reads", gives dbName "reads" and an
			// empty tableName, and indexing [1] never throws.
			string[] dbTable = (Properties.Settings.Default.DbTableName + ";").Split(';');
			dbName = dbTable[0];
			tableName = dbTable[1];
			// At least four entries are needed for WriteDbRecord and three for the count and
			// delete queries, or the indexing in those methods throws.
			fieldNames = Properties.Settings.Default.DbFields.Split(';');
			dbWritesEnabled = Properties.Settings.Default.DbWritingEnabled;
		}

		#region Data Source Names

		public List<string> EnumSystemDSNs(RegistryKey root)
		{
			return EnumDSNs(root);
		}

		public List<string> EnumUserDSNs(RegistryKey root)
		{
			return EnumDSNs(root);
		}

		/// <summary>
		/// Both public wrappers end here, so which DSNs are listed depends only on the root key the
		/// caller passes. A missing key gives an empty list rather than null.
		/// </summary>
		private List<string> EnumDSNs(RegistryKey root)
		{
			using (RegistryKey key = root.OpenSubKey(DSN_KEY))
				return key == null ? new List<string>() : new List<string>(key.GetValueNames());
		}

		// The lists come from the standard INFORMATION_SCHEMA views: Mono's System.Data has no ODBC
		// metadata for OdbcConnection.GetSchema.
		public void GetSchemaTables(string dsn)
		{
			// This is set before Fill because Fill builds its connection string from dsnName.
			dsnName = dsn;
			// DATABASE() limits the list to the DSN's default database, and, like the backtick
			// quoting in Quote, it expects a MySQL-style server.
			Fill(dsnDbTableDictionary, "SELECT TABLE_NAME, TABLE_SCHEMA FROM INFORMATION_SCHEMA.TABLES"
				+ " WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE'");
		}

		public void GetTableFields(string table)
		{
			tableName = table;
			// This throws KeyNotFoundException for a table that the last GetSchemaTables did not
			// list.
			dbName = dsnDbTableDictionary[table];
			Fill(fieldDictionary, "SELECT COLUMN_NAME, DATA_TYPE FROM INFORMATION_SCHEMA.COLUMNS"
				+ " WHERE TABLE_SCHEMA = ? AND TABLE_NAME = ? ORDER BY ORDINAL_POSITION", dbName, table);
		}

		private void Fill(Dictionary<string, string> dictionary, string sql, params object[] values)
		{
			// The dictionary is cleared first so that entries from a previous DSN or table never
			// linger. A repeated name in the results overwrites the earlier one.
			dictionary.Clear();
			using (OdbcConnection conn = new OdbcConnection("DSN=" + dsnName))
			using (OdbcCommand cmd = Command(conn, sql, values))
			{
				conn.Open();
				using (OdbcDataReader reader = cmd.ExecuteReader())
					while (reader.Read())
						dictionary[reader.GetString(0)] = reader.GetString(1);
			}
		}

		#endregion

		#region Records

		public void SetInsertFields(string readerField, string antennaField, string epcField, string timestampField)
		{
			fieldNames = new string[] { readerField, antennaField, epcField, timestampField };
		}

		public void OpenConnection()
		{
			// Closing first means a second call replaces the connection instead of leaving the old
			// one open.
			CloseConnection();
			connection = new OdbcConnection("DSN=" + dsnName);
			connection.Open();
		}

		public void CloseConnection()
		{
			if (connection != null)
				connection.Close();
			connection = null;
		}

		public void WriteDbRecord(int readerNum, int antennaNum, string epc, string timestamp)
		{
			Execute("INSERT INTO " + Table() + " (" + Quote(fieldNames[0]) + ", " + Quote(fieldNames[1]) + ", "
				+ Quote(fieldNames[2]) + ", " + Quote(fieldNames[3]) + ") VALUES (?, ?, ?, ?)",
				false, readerNum, antennaNum, epc, timestamp);
		}

		public int CountTestRecords(int readerNum, int antNum, string epc)
		{
			// Convert.ToInt32 accepts whatever numeric type the driver returns for COUNT(*).
			return Convert.ToInt32(Execute("SELECT COUNT(*) FROM " + Table() + WhereTestRecord(), true, readerNum, antNum, epc));
		}

		public void DeleteTestRecords(int readerNum, int antNum, string epc)
		{
			Execute("DELETE FROM " + Table() + WhereTestRecord(), false, readerNum, antNum, epc);
		}

		private string WhereTestRecord()
		{
			// Only reader, antenna and epc are matched, so the count and the delete cover every
			// timestamp for that tag.
			return " WHERE " + Quote(fieldNames[0]) + " = ? AND " + Quote(fieldNames[1]) + " = ? AND " + Quote(fieldNames[2]) + " = ?";
		}

		// Values go in as parameters in the order of the '?' placeholders; names are quoted.
		private object Execute(string sql, bool scalar, params object[] values)
		{
			using (OdbcCommand cmd = Command(connection, sql, values))
				return scalar ? cmd.ExecuteScalar() : cmd.ExecuteNonQuery();
		}

		private static OdbcCommand Command(OdbcConnection conn, string sql, object[] values)
		{
			OdbcCommand cmd = new OdbcCommand(sql, conn);
			foreach (object value in values)
				cmd.Parameters.AddWithValue("?", value);
			return cmd;
		}

		private string Table()
		{
			// An empty dbName gives an unqualified name. dbName "rfid" with tableName "reads"
			// gives `rfid`.`reads`, while "" with "reads" gives `reads`.
			return (dbName != "" ? Quote(dbName) + "." : "") + Quote(tableName);
		}

		private static string Quote(string name)
		{
			// Embedded backticks are doubled, so a`b becomes `a``b`.
			return "`" + name.Replace("`", "``") + "`";
		}

		#endregion
	}
}
