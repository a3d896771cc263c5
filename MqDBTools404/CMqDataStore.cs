using System;
using System.Collections.Generic;
using System.Linq;

namespace MqDBTools404
{
    /// <summary>The kind of a store; the values are those of CyneZo.VNDataStore.DataStoreType.</summary>
    public enum cenDataStoreType
    {
        cenNotDefined = 0,
        cenDat = 32
    }

    /// <summary>The values are those of CyneZo.VNDataStore.ProviderTypeEnum.</summary>
    public enum cenProviderType
    {
        cenJetDataStore = 1,
        cenSQLServerDataStore = 2,
        cenOracleDataStore = 4,
        cenXMLDataStore = 64,
        cenXLSDataStore = 128
    }

    /// <summary>What the alternate connection string does to the one built from the settings.</summary>
    public enum cenConnectionOperation
    {
        cenConnNone = 0,
        cenConnAppend = 1,
        cenConnReplace = 2
    }

    public enum cenDSConnectionReturnEnum
    {
        cenDSEnsureOpenConnection = 1
    }

    /// <summary>
    /// One database of a project: where it is, its kind and provider, how to log on, and the OLE
    /// DB connection string made of them.
    /// </summary>
    public class CMqDataStore
    {
        private cenProviderType _provider;

        public string DataStoreName { get; private set; }
        public string Location { get; private set; }
        public cenDataStoreType DataStoreType { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
        public string AltConnString { get; set; } = "";
        public cenConnectionOperation AltConnStringOperation { get; set; }

        public void Initialize(string name, string location, cenDataStoreType dsType, cenProviderType provider, string user, string pwd, object reserved)
        {
            DataStoreName = name ?? "";
            Location = location ?? "";
            DataStoreType = dsType;
            _provider = provider;
            UserName = user ?? "";
            Password = pwd ?? "";
        }

        public cenProviderType get_GeneralProviderType()
        {
            return _provider;
        }

        /// <summary>
        /// Provider=SQLOLEDB with the server, database and logon (Windows logon when no user is
        /// given); the alternate string is appended to it or replaces it.
        /// </summary>
        public string ConnectionString()
        {
            string conn = "Provider=SQLOLEDB;Data Source=" + Location + ";Initial Catalog=" + DataStoreName + ";"
                + (UserName.Length == 0 ? "Integrated Security=SSPI" : "User ID=" + UserName + ";Password=" + Password);
            switch (AltConnStringOperation)
            {
                case cenConnectionOperation.cenConnAppend:
                    return string.IsNullOrEmpty(AltConnString) ? conn : conn + ";" + AltConnString.TrimStart(';');
                case cenConnectionOperation.cenConnReplace:
                    return string.IsNullOrEmpty(AltConnString) ? conn : AltConnString;
                default:
                    return conn;
            }
        }

        /// <summary>An open ADO connection to the store; the caller closes it.</summary>
        public ADODB.Connection GetConnection(ref cenDSConnectionReturnEnum status)
        {
            var conn = new ADODB.Connection();
            conn.Open(ConnectionString());
            return conn;
        }
    }

    /// <summary>The stores of a project, by their kind.</summary>
    public class CMqDataStoreCollection
    {
        private readonly SortedDictionary<int, CMqDataStore> _stores = new SortedDictionary<int, CMqDataStore>();

        /// <summary>A store of a kind already held replaces it.</summary>
        public void Add(CMqDataStore store)
        {
            _stores[(int)store.DataStoreType] = store;
        }

        public Array ItemsArray()
        {
            return _stores.Values.ToArray();
        }

        public Array Keys()
        {
            return _stores.Keys.ToArray();
        }

        /// <summary>The store of that kind; none held throws.</summary>
        public CMqDataStore Item(cenDataStoreType dsType)
        {
            return _stores[(int)dsType];
        }
    }

    public class CMQADOUtilities
    {
        /// <summary>The largest value of the field in the rows the condition selects; 0 when none.</summary>
        public int GetMaxID(ref ADODB.Connection conn, ref string table, ref string field, ref string where)
        {
            string sql = "SELECT MAX([" + field.Replace("]", "]]") + "]) FROM [" + table.Replace("]", "]]") + "]"
                + (string.IsNullOrWhiteSpace(where) ? "" : " WHERE " + where);
            var rs = new ADODB.Recordset();
            rs.Open(sql, conn);
            object max = rs.EOF ? null : rs.Fields[0].Value;
            rs.Close();
            return max == null || max is DBNull ? 0 : Convert.ToInt32(max);
        }
    }
}
