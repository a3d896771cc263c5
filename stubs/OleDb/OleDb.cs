// Stand-in for the System.Data.OleDb classes the code calls, because Mono's classes throw in
// every constructor (and the half-built object's finalizer then kills the process) and OLE DB
// does not exist here. Provider=SQLOLEDB (or SQLNCLI*, MSOLEDBSQL) goes to MariaDB, the
// stand-in for SQL Server, through MySqlConnector; every statement passes through
// TSqlTranslator. Compiled into each assembly that uses OleDb, where these internal types hide
// the framework's (CS0436). Provider=Microsoft.Jet.OLEDB.4.0 / Microsoft.ACE.OLEDB.* on an Excel
// file is served by Excel/ExcelOleDb.cs through the partial methods below, only in the assemblies
// that also compile that file (it needs ExcelDataReader); elsewhere such a connection is refused.
using System.Data.Common;
using System.Linq;
using MySqlConnector;

namespace System.Data.OleDb
{
    /// <summary>
    /// An OLE DB connection string; Provider and Data Source are keywords of it.
    /// </summary>
    internal sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Provider
        {
            get { return TryGetValue("Provider", out object v) ? (string)v : ""; }
            set { this["Provider"] = value; }
        }

        public string DataSource
        {
            get { return TryGetValue("Data Source", out object v) ? (string)v : ""; }
            set { this["Data Source"] = value; }
        }
    }

    /// <summary>The schema rowsets asked of GetOleDbSchemaTable.</summary>
    internal sealed class OleDbSchemaGuid
    {
        /// <summary>DBSCHEMA_TABLES: the tables (of an Excel workbook: its sheets).</summary>
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
    }

    /// <summary>
    /// A connection to the MariaDB server named by an SQL Server OLE DB connection string (or,
    /// where Excel/ExcelOleDb.cs is compiled in, to an Excel workbook).
    /// </summary>
    internal sealed partial class OleDbConnection : IDisposable
    {
        internal MySqlConnection Inner;

        /// <summary>The sheets of the open Excel workbook, set by OpenExcel; null otherwise.</summary>
        internal DataSet Workbook;

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return Workbook != null ? ConnectionState.Open : Inner == null ? ConnectionState.Closed : Inner.State; }
        }

        public void Open()
        {
            OpenExcel();
            if (Workbook != null)
            {
                return;
            }
            Inner = new MySqlConnection(ToMySql(ConnectionString));
            Inner.Open();
        }

        public void Close()
        {
            Workbook = null;
            Inner?.Close();
        }

        public void Dispose()
        {
            Workbook = null;
            Inner?.Dispose();
            Inner = null;
        }

        /// <summary>Served only for the sheets of an open Excel workbook (OleDbSchemaGuid.Tables); restrictions are ignored.</summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            DataTable table = null;
            ExcelSchemaTable(schema, ref table);
            return table ?? throw new NotSupportedException("GetOleDbSchemaTable is served by the OleDb stand-in only for the sheets (OleDbSchemaGuid.Tables) of an open Excel workbook.");
        }

        /// <summary>Sets Workbook when the connection string names an Excel file through Jet or ACE.</summary>
        partial void OpenExcel();

        /// <summary>Sets table to the sheet list when Workbook is open and schema is Tables.</summary>
        partial void ExcelSchemaTable(Guid schema, ref DataTable table);

        /// <summary>
        /// Data Source "host[,port]" gives the server and port (default 3306), Initial Catalog the
        /// database ("master": none), User ID and Password are kept; Integrated Security is
        /// ignored. Only the SQL Server providers are served.
        /// </summary>
        internal static string ToMySql(string connectionString)
        {
            var ole = new OleDbConnectionStringBuilder { ConnectionString = connectionString };
            string provider = ole.Provider.Trim();
            if (!provider.StartsWith("SQLOLEDB", StringComparison.OrdinalIgnoreCase) && !provider.StartsWith("SQLNCLI", StringComparison.OrdinalIgnoreCase)
                && !provider.StartsWith("MSOLEDBSQL", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("OLE DB provider '" + provider + "' is not supported by the OleDb stand-in; only SQLOLEDB, SQLNCLI* and MSOLEDBSQL (to MariaDB) are, and Microsoft.Jet/ACE on an Excel file where stubs/OleDb/Excel is compiled in.");
            }
            string[] server = ole.DataSource.Split(',');
            var my = new MySqlConnectionStringBuilder { Server = server[0].Trim(), Port = server.Length > 1 ? uint.Parse(server[1].Trim()) : 3306 };
            if (ole.TryGetValue("Initial Catalog", out object db) && !string.Equals((string)db, "master", StringComparison.OrdinalIgnoreCase))
            {
                my.Database = (string)db;
            }
            if (ole.TryGetValue("User ID", out object user))
            {
                my.UserID = (string)user;
            }
            if (ole.TryGetValue("Password", out object pwd))
            {
                my.Password = (string)pwd;
            }
            return my.ConnectionString;
        }
    }

    /// <summary>
    /// A statement on an open connection. Results take SQL Server's types where MariaDB's differ:
    /// a BIGINT (or unsigned) value that fits comes back as int (COUNT(*) is int on SQL Server).
    /// </summary>
    internal sealed class OleDbCommand
    {
        public OleDbCommand()
        {
        }

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public OleDbConnection Connection { get; set; }

        /// <summary>Seconds, 30 as OLE DB's default; MariaDB's timeout error says "Timeout".</summary>
        public int CommandTimeout { get; set; } = 30;

        public object ExecuteScalar()
        {
            using (MySqlCommand command = Create())
            {
                return OleDbDataAdapter.Narrow(command.ExecuteScalar());
            }
        }

        public int ExecuteNonQuery()
        {
            using (MySqlCommand command = Create())
            {
                return command.ExecuteNonQuery();
            }
        }

        internal MySqlCommand Create()
        {
            return new MySqlCommand(TSqlTranslator.Translate(CommandText), Connection.Inner) { CommandTimeout = CommandTimeout };
        }
    }

    /// <summary>
    /// Fills tables from a SELECT; opens and closes the connection itself when it is closed.
    /// BIGINT (or unsigned BIGINT) columns whose values all fit in an int become int columns.
    /// </summary>
    internal sealed partial class OleDbDataAdapter
    {
        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
            : this(new OleDbCommand(selectCommandText, selectConnection))
        {
        }

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OleDbCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet)
        {
            int rows = Fill(adapter => adapter.Fill(dataSet));
            foreach (DataTable table in dataSet.Tables)
            {
                Narrow(table);
            }
            return rows;
        }

        public int Fill(DataTable dataTable)
        {
            int rows = -1;
            FillExcel(dataTable, ref rows);
            if (rows >= 0)
            {
                return rows;
            }
            rows = Fill(adapter => adapter.Fill(dataTable));
            Narrow(dataTable);
            return rows;
        }

        /// <summary>Fills dataTable from a sheet and sets rows when the connection is to an Excel workbook.</summary>
        partial void FillExcel(DataTable dataTable, ref int rows);

        private int Fill(Func<MySqlDataAdapter, int> fill)
        {
            OleDbConnection connection = SelectCommand.Connection;
            bool open = connection.State == ConnectionState.Closed;
            if (open)
            {
                connection.Open();
            }
            try
            {
                using (MySqlCommand command = SelectCommand.Create())
                using (var adapter = new MySqlDataAdapter(command))
                {
                    return fill(adapter);
                }
            }
            finally
            {
                if (open)
                {
                    connection.Close();
                }
            }
        }

        private static void Narrow(DataTable table)
        {
            foreach (DataColumn column in table.Columns.Cast<DataColumn>().Where(c => (c.DataType == typeof(long) || c.DataType == typeof(ulong)) && table.Rows.Cast<DataRow>().All(r => r.IsNull(c) || Narrow(r[c]) is int)).ToList())
            {
                int ordinal = column.Ordinal;
                DataColumn narrow = table.Columns.Add(null, typeof(int));
                foreach (DataRow row in table.Rows)
                {
                    row[narrow] = row[column];
                }
                table.Columns.Remove(column);
                narrow.ColumnName = column.ColumnName;
                narrow.SetOrdinal(ordinal);
                table.AcceptChanges();
            }
        }

        /// <summary>A long or ulong that fits becomes an int; any other value is returned as it is.</summary>
        internal static object Narrow(object value)
        {
            return value is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : value is ulong u && u <= int.MaxValue ? (int)u : value;
        }
    }
}
