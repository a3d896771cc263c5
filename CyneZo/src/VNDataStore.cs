/*
 * Wraps one database described by the MqDBTools404 library and runs SQL against it through OleDb,
 * opening and closing a new connection for every call. A store is built in one of three ways:
 * around an existing CMqDataStore, from a connection string and name, or from a project row or
 * DataStoreInfo. In the last case Init creates the CMqDataStore, tests it and falls back to the
 * alternate location. Most query helpers funnel into ExecuteScalar, ExecuteNonQuery or
 * ExecuteQuery. For errors raised while opening or executing, these log the error, record
 * LastErrorMessage and return null, zero or an empty DataSet. The command timeout is read once
 * from the registry and cached in GlobalVariables. Add and Exists write project rows into
 * tblProjectDS on the store passed as licDB.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using MqDBTools404;
using MqUtilsNET;
using Microsoft.Win32;
using ADODB;

namespace CyneZo
{
    public class VNDataStore
    {
         /// <summary>
         /// Column names of tblProjectDS, read by the DataRow constructor and written by Add and
         /// Exists; they must match that table's schema.
         /// </summary>
         private const string FIELD_PROJ_ID = "nProjectId";
        private const string FIELD_NAME = "tName";
        private const string FIELD_LOCATION = "tLocation";
        private const string FLD_ALTLOCATION = "tAltLocation";
        private const string FIELD_PROVIDER_TYPE = "nProviderType";
        private const string FIELD_DS_TYPE = "nDSType";
        private const string FIELD_ALT_CONN_STRING = "tAltConnString";
        private const string FIELD_ALT_CONN_STRING_OPERATION = "nAltConnStringOperation";
        private const string FIELD_SECURITY_ACCESS = "tSecurityAccess";
        private const string FIELD_SECURITY_DB = "nSecurityDB";
        private const string FIELD_ORDER = "nOrder";
        private const string TBL_PROJECT_DS = "tblProjectDS";
        /// <summary>
        /// Used both as the registry value name and as the GlobalVariables key that caches the
        /// timeout.
        /// </summary>
        private const string TIMEOUTCOMMAND = "TimeoutCommand";
        /// <summary>
        /// Opened read-only under HKEY_LOCAL_MACHINE in GetCommandTimeout.
        /// </summary>
        private const string SERVER_REGISTRYKEY = "SOFTWARE\\PelsaVik\\CensusWeb\\Server\\1.0\\";
        /// <summary>
        /// Separates the user name from the encrypted password in the security access column, as in
        /// "user:abc".
        /// </summary>
        private const char SECURITY_ACCESS_SEPARATOR = ':';
        /// <summary>
        /// Appended to the alternate connection string for Windows authentication in Init, and
        /// searched for in ToDSInfo to detect it.
        /// </summary>
        public const string SQL_WIN_AUTH = "Integrated Security=SSPI";
        private const char CONN_STR_DELIM = ';';

        public bool CopyTableStructure(string OriginalTable, string table)
        {
            bool lRet = false;
            try
            {
                // SELECT INTO with TOP 0 creates the new table with the source's columns and no
                // rows; on SQL Server it fails if the target table already exists. Both names go
                // into the text unquoted.
                string SQL = " SELECT TOP 0 * INTO " + table + " FROM " + OriginalTable;
                int lStatus;
                // Cleared first because ExecuteNonQuery only sets it on failure, so an older
                // message would make a successful copy look failed.
                LastErrorMessage = "";
                lStatus = ExecuteNonQuery(SQL);
                // ExecuteNonQuery returns 0 both on failure and when SELECT INTO copies no rows.
                // TOP 0 copies none, so success is a zero count with no error recorded.
                lRet = (lStatus == 0 && LastErrorMessage == "");
            }
            catch (Exception ex)
            {
                // Only errors raised outside ExecuteNonQuery arrive here; query failures are
                // caught there and seen through LastErrorMessage.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Minimal);
            }
            return lRet;
        }

        /// <summary>
        /// Store type codes, cast to cenDataStoreType in Init and read back by ID;
        /// VNDataStoreCollection looks stores up by equality with these values.
        /// </summary>
        public enum DataStoreType
        {
            NotDefined = 0,
            cenClientDB = 1,
            cenAdmin = 2,
            cenLibrary = 4,
            cenLicenses = 8,
            cenUsers = 16,
            cenDat = 32,
            cenDef = 64,                //census definition DB
            cenUsr = 128,
            cenWeb = 256,
            cenSystemDB = 512,
            cenHDDat = 1025,
            cenAssetsDat = 2048,
            cenDiscAppsDat = 2049,
            anyOrVAM = 2050,
            cenInstallationsDat = 2051, //Installations.dat
            cenLicensesDat = 16385,
            cenPurchasesDat = 8194,
            cenSecuredDB = 0x00010000,
            cenAuth = 0x00020000
        };

        /// <summary>
        /// Provider codes compared against ProviderType; TestConnection runs a real query only for
        /// cenSQLServerDataStore.
        /// </summary>
        public enum ProviderTypeEnum
        {
            cenJetDataStore = 1,
            cenSQLServerDataStore = 2,
            cenOracleDataStore = 4,
            cenXMLDataStore = 64,
            cenXLSDataStore = 128
        };

        /// <summary>
        /// Library object describing the store. The connection-string constructor leaves it unset,
        /// so members that read it directly, such as DatabaseName, Server and ID, need one of the
        /// other constructors.
        /// </summary>
        private CMqDataStore _oMQDataStore;

        /// <summary>
        /// Empty means not fetched yet; the getter then copies the wrapped store's string once and
        /// keeps it, so changes made to the wrapped store afterwards are not seen.
        /// </summary>
        private string _connStr = "";

        private string _dbName = "";

        /// <summary>
        /// Holds the message of the last failed query; successful calls do not clear it, so callers
        /// reset it before a call they want to check.
        /// </summary>
        public string LastErrorMessage { get; internal set; } = "";

        public CMqDataStore MQDataStore
        {
            get { return _oMQDataStore; }
        }

        /// <summary>
        /// Wraps an already initialised store as it is; no connection test is made.
        /// </summary>
        public VNDataStore(CMqDataStore oMQDataStore)
        {
            _oMQDataStore = oMQDataStore;
        }

        /// <summary>
        /// Supplies the connection string and name directly, so the lazy getters never consult the
        /// wrapped store.
        /// </summary>
        public VNDataStore(string connectionString, string dbName)
        {
            _connStr = connectionString;
            _dbName = dbName;
        }

        public string ConnectionString
        {
            get
            {
                if (_connStr == "")
                {
                    _connStr = _oMQDataStore.ConnectionString();
                }
                return _connStr;
            }
        }

        private string DataStoreName
        {
            get
            {
                if (_dbName == "")
                {
                    _dbName = _oMQDataStore.DataStoreName;
                }
                return _dbName;
            }
        }

        /// <summary>
        /// Builds a store from a project data-store row. A security value such as "user:abc" gives
        /// user "user" and a password decrypted from "abc". A value without ':' gives that whole
        /// text as user and an empty password, which is what Add's "internal" produces. Only the
        /// first two pieces of the split are used. Failures are logged and can leave the instance
        /// without a wrapped store.
        /// </summary>
        public VNDataStore(DataRow rowDSInfo)
        {
            try
            {
                DataStoreInfo dsInfo = new DataStoreInfo();
                dsInfo.Name = VNDataRow.Get(rowDSInfo, FIELD_NAME);
                dsInfo.Location = VNDataRow.Get(rowDSInfo, FIELD_LOCATION);
                dsInfo.DSType = VNDataRow.GetL(rowDSInfo, FIELD_DS_TYPE);
                dsInfo.Provider = VNDataRow.GetL(rowDSInfo, FIELD_PROVIDER_TYPE);
                string sUserNameAccess = VNDataRow.Get(rowDSInfo, FIELD_SECURITY_ACCESS);
                string[] arrSecurity = sUserNameAccess.Split(SECURITY_ACCESS_SEPARATOR);
                dsInfo.Username = arrSecurity[0];
                dsInfo.Password = "";                
                if (arrSecurity.Length > 1)
                {
                    // Picks the decryption routine by the Crypt setting of the info object:
                    // MqCenUtils.Decrypt when it is empty, otherwise Crypto.Decrypt with the key
                    // given here.
                    if (string.IsNullOrEmpty(dsInfo.Crypt))
                    {
                        dsInfo.Password = MqCenUtils.Decrypt((string)arrSecurity[1]);
                    }
                    else
                    {
                        dsInfo.Password = Crypto.Decrypt(arrSecurity[1], "DECRYPTION_KEY_PLACEHOLDER");
                    }
                }

                dsInfo.AltConnString = VNDataRow.Get(rowDSInfo, FIELD_ALT_CONN_STRING);
                dsInfo.AltConnStringOperation = VNDataRow.GetL(rowDSInfo, FIELD_ALT_CONN_STRING_OPERATION);
                dsInfo.AltLocation = VNDataRow.Get(rowDSInfo, FLD_ALTLOCATION);
                // Init creates and tests the wrapped store, so every field read above must be set
                // before this call.
                Init(dsInfo);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Same path as the row constructor without the column parsing; Init's own catch logs any
        /// failure.
        /// </summary>
        public VNDataStore(DataStoreInfo dsInfo)
        {
            Init(dsInfo);
        }

        /// <summary>
        /// Initialises a new library store at the primary location and applies the alternate
        /// connection string settings. If TestConnection then fails, it initialises again with the
        /// same values but AltLocation. The alternate settings are assigned before the test so they
        /// are in place when the test opens a connection.
        /// </summary>
        private void Init(DataStoreInfo dsInfo)
        {
            try
            {
                _oMQDataStore = new CMqDataStore();
                _oMQDataStore.Initialize(dsInfo.Name, dsInfo.Location, (cenDataStoreType)dsInfo.DSType, (cenProviderType)dsInfo.Provider, dsInfo.Username, dsInfo.Password, null);
                _oMQDataStore.AltConnString = dsInfo.AltConnString;
                _oMQDataStore.AltConnStringOperation = (cenConnectionOperation)dsInfo.AltConnStringOperation;
                // Windows authentication appends ";Integrated Security=SSPI" to any alternate
                // string and forces the append operation, replacing the operation read from the
                // data; "Timeout=5" becomes "Timeout=5;Integrated Security=SSPI".
                if (dsInfo.WindowsAuthentication)
                {
                    _oMQDataStore.AltConnString += CONN_STR_DELIM + SQL_WIN_AUTH;
                    _oMQDataStore.AltConnStringOperation = cenConnectionOperation.cenConnAppend;
                }
                // The fallback is tried once and is not tested again; errors are only logged, so a
                // store may end up at a location that cannot be reached.
                if (!TestConnection())
                    _oMQDataStore.Initialize(dsInfo.Name, dsInfo.AltLocation,
                            (cenDataStoreType)dsInfo.DSType, (cenProviderType)dsInfo.Provider, dsInfo.Username, dsInfo.Password,
                            null);
            }
            catch (Exception ex)
            { 
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// The builder and statement overloads render their SQL as text and share the string
        /// version below.
        /// </summary>
        public object ExecuteScalar(SQLStatementBuilder sql)
        {
            return ExecuteScalar(sql.ToString());
        }

        public object ExecuteScalar(SQLStatement sql)
        {
            return ExecuteScalar(sql.ToString());
        }

        /// <summary>
        /// Opens a fresh OleDb connection for this one query and closes it in finally. It returns
        /// the first column of the first row, or null when the query yields no row. A NULL value
        /// comes back as DBNull.Value. On failure it logs the query, store name, stack and
        /// exception, stores the message in LastErrorMessage and returns null.
        /// </summary>
        public object ExecuteScalar(string SQLQuery)
        {
            OleDbConnection MQConn = new OleDbConnection(ConnectionString);
            object result = null;
            try
            {
                MQConn.Open();
                MqEventLog.LogInformation("VNDataStore.ExecuteScalar, executing query: [" + SQLQuery + "] on " + DataStoreName);

                OleDbCommand oSQLQuery = new OleDbCommand(SQLQuery, MQConn);
                result = oSQLQuery.ExecuteScalar();
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                System.Diagnostics.StackTrace t = new System.Diagnostics.StackTrace();
                MqEventLog.LogError("VNDataStore.ExecuteScalar, Error executing query: [" + SQLQuery + "] on " + DataStoreName + "\nStack:" + t);
                MqEventLog.LogError(ex);
            }
            finally
            {
                MQConn.Close();
                MQConn.Dispose();
            }

            return result;
        }

        public int ExecuteNonQuery(SQLStatementBuilder sql)
        {
            return ExecuteNonQuery(sql.ToString());
        }

        /// <summary>
        /// Runs a statement on its own connection and returns the affected-row count from OleDb, or
        /// 0 after a logged failure, so 0 alone does not tell success from failure.
        /// </summary>
        public int ExecuteNonQuery(string SQLQuery, int timeOutMs = 0)
        {
            OleDbConnection MQConn = new OleDbConnection(ConnectionString);
            int returnValue = 0;
            try
            {
                MQConn.Open();

                MqEventLog.LogInformation("VNDataStore.ExecuteNonQuery, executing query: [" + SQLQuery + "] on " + DataStoreName);

                OleDbCommand oSQLQuery = new OleDbCommand(SQLQuery, MQConn);
                // The value goes unchanged into CommandTimeout, which OleDb counts in seconds; 0
                // or less keeps the provider default rather than GetCommandTimeout.
                if (timeOutMs > 0)
                {
                    oSQLQuery.CommandTimeout = timeOutMs;
                }
                returnValue = oSQLQuery.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                System.Diagnostics.StackTrace t = new System.Diagnostics.StackTrace();
                // The logged statement is cut to its first 15000 characters.
                MqEventLog.LogError("VNDataStore.ExecuteNonQuery, Error executing query: [" + VNString.Left(SQLQuery, 15000) + "] on " + DataStoreName + "\nStack:" + t);
                MqEventLog.LogError(ex);
            }
            finally
            {
                MQConn.Close();
                MQConn.Dispose();
            }

            return returnValue;
        }

        public void EnableQueryStorage()
        {
            try
            {
                // Turns on SQL Server Query Store for the wrapped store's database in read-write
                // mode, keeping 90 days of stale queries and up to 1000 MB. The name is
                // bracket-quoted, and failures are absorbed by ExecuteNonQuery, showing only in
                // LastErrorMessage.
                string SQL = "ALTER DATABASE " + QuoteIdentifier(DatabaseName) + " SET QUERY_STORE=ON (OPERATION_MODE = READ_WRITE,CLEANUP_POLICY = (STALE_QUERY_THRESHOLD_DAYS = 90),MAX_STORAGE_SIZE_MB = 1000)";
                this.ExecuteNonQuery(SQL);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any ']', so "a]b" becomes "[a]]b]" and null becomes
        /// "[]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        public DataSet ExecuteQuery(SQLStatementBuilder sql)
        {
            return ExecuteQuery(sql.ToString());
        }

        /// <summary>
        /// Returns null when the result holds no table, as after a failed query, which leaves the
        /// DataSet empty.
        /// </summary>
        public VNDataRowCollection ExecuteQuery_GetRows(SQLStatement sql)
        {
            VNDataRowCollection ret = null;
            DataSet ds = this.ExecuteQuery(sql.GetSQL());
            if (ds != null && ds.Tables.Count > 0)
            {
                ret = new VNDataRowCollection(ds);
            }
            return ret;
        }

        public DataSet ExecuteQuery(string SQLQuery)
        {
            return ExecuteQuery(SQLQuery, true);
        }

        /// <summary>
        /// Fills a new DataSet from the query on its own connection, using the registry-based
        /// command timeout. The DataSet returned is never null: after a failure it has no tables,
        /// or whatever the retry filled. Passing false for logErrors suppresses only the first
        /// error's log, while LastErrorMessage is always set.
        /// </summary>
        public DataSet ExecuteQuery(string SQLQuery, bool logErrors)
        {
            OleDbConnection MQConn = new OleDbConnection(ConnectionString);
            MqEventLog.LogInformation("SQL:" + SQLQuery);
            OleDbDataAdapter daMQAdapter = new OleDbDataAdapter(SQLQuery, MQConn);
            DataSet dsMQData = new DataSet();
            try
            {
                MQConn.Open();
                // Called on each query, but the registry is read only on the first call and the
                // value is cached after that.
                daMQAdapter.SelectCommand.CommandTimeout = VNDataStore.GetCommandTimeout();
                daMQAdapter.Fill(dsMQData);

            }
            catch (Exception ex)
            {
                LastErrorMessage = ex.Message;
                if (logErrors)
                {
                    System.Diagnostics.StackTrace t = new System.Diagnostics.StackTrace();
                    MqEventLog.LogError("VNDataStore.ExecuteQuery, Error executing query: [" + SQLQuery + "] on " + DataStoreName + "\nStack:" + t);
                    MqEventLog.LogError(ex);
                }
                // On a timeout the fill is retried once with three times the timeout, for example
                // 30 s becoming 90 s. An error of the retry is logged as the first one was. The
                // connection must not be closed before the finally block.
                if (ex.Message.ToLower().Contains("timeout"))
                {
                    MqEventLog.LogWarning("Increasing the timeout and trying again", MqEventLog.EventLogLevel.Minimal);
                    daMQAdapter.SelectCommand.CommandTimeout = VNDataStore.GetCommandTimeout() * 3;  
                    try
                    {
                        daMQAdapter.Fill(dsMQData);
                    }
                    catch (Exception retryEx)
                    {
                        LastErrorMessage = retryEx.Message;
                        MqEventLog.LogError(retryEx);
                    }
                }
                
            }
            finally
            {
                // Close is skipped when the connection never opened; Dispose always runs.
                if (MQConn.State != ConnectionState.Closed)
                {
                    MQConn.Close();
                }
                MQConn.Dispose();
            }

            return dsMQData;
        }

        /// <summary>
        /// Returns the first column of each row as text through MqCenUtils.IfNull, or null rather
        /// than an empty array when there are no rows.
        /// </summary>
        public string[] ExecuteScalarList(SQLStatementBuilder sql)
        {
            DataSet ds = ExecuteQuery(sql);
            string[] ret = null;
            if (ds.Tables[0].Rows.Count > 0)
            {
                ret = new string[ds.Tables[0].Rows.Count];
                int i = 0;
                foreach (DataRow tmpRow in ds.Tables[0].Rows)
                {
                    ret[i] = MqCenUtils.IfNull(tmpRow[0]);
                    i++;
                }
            }
            return ret;
        }

        public string ExecuteScalarList(string sSQL, string sValDelimiter, string sValWrapChar)
        {
            // Formats the first result table through VNDataSet.ToCSV with the given delimiter and
            // wrap character.
            DataSet ds = ExecuteQuery(sSQL);

            return VNDataSet.ToCSV(ds.Tables[0], false, sValDelimiter, "", sValWrapChar);
        }

        public int[] Execute_GetIDs(SQLStatement sql)
        {
            return Execute_GetIDs(sql.GetSQL());
        }

        /// <summary>
        /// Returns the first column of the first row as an int, or DBTable.ID_NotFound when there
        /// is no row or the value is NULL; Exists relies on this to detect a missing row.
        /// </summary>
        public int Execute_GetID(SQLStatement sql)
        {
            int ret = DBTable.ID_NotFound;
            try
            {
                object obj = ExecuteScalar(sql);
                if ((obj != DBNull.Value) && (obj != null))
                    ret = MqCenUtils.IfNullL(obj);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        public int[] Execute_GetIDs(SQLStatementBuilder sql)
        {
            return Execute_GetIDs(sql.ToString());
        }

        /// <summary>
        /// One int per row from column 0, converted by MqCenUtils.IfNullL, or null when the result
        /// has no rows.
        /// </summary>
        public int[] Execute_GetIDs(string sql)
        {
            DataSet ds = ExecuteQuery(sql);
            int[] ret = null;
            if (ds.Tables[0].Rows.Count > 0)
            {
                ret = new int[ds.Tables[0].Rows.Count];
                int i = 0;
                foreach (DataRow tmpRow in ds.Tables[0].Rows)
                {
                    ret[i] = MqCenUtils.IfNullL(tmpRow[0]);
                    i++;
                }
            }
            return ret;
        }

        /// <summary>
        /// Provider code of the wrapped store, compared with ProviderTypeEnum values.
        /// </summary>
        public int ProviderType
        {
            get { return (int)_oMQDataStore.get_GeneralProviderType(); }
        }

        /// <summary>
        /// Store type code; VNDataStoreCollection.Get finds stores by this value.
        /// </summary>
        public int ID
        {
            get { return (int)_oMQDataStore.DataStoreType; }
        }

        public string DatabaseName
        {
            get { return _oMQDataStore.DataStoreName; }
        }

        public string Server
        {
            get { return _oMQDataStore.Location; }
        }

        /// <summary>
        /// Server and database joined with a dot, so "SRV1" and "Main" give "SRV1.Main".
        /// </summary>
        public string DatabaseFullName
        {
            get { return Server + "." + DatabaseName; }
        }

        /// <summary>
        /// Asks the library for its ADO connection with the ensure-open status; the status is
        /// passed by reference and its updated value is discarded.
        /// </summary>
        public Connection GetADOConnection()
        {
            cenDSConnectionReturnEnum status = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
            return _oMQDataStore.GetConnection(ref status);
        }

        /// <summary>
        /// Loads a collection (List<T>) of items (T) from the query (sql) using the Load method of the 'T'
        /// </summary>
        /// <typeparam name="T">The type of object: It HAS to implement IDataLoadable</typeparam>
        /// <param name="sql">The query</param>
        /// <param name="list">The collection to append to.</param>
        public void Load<T>(SQLStatementBuilder sql, List<T> list) where T : IDataLoadable, new()
        {
            try
            {
                // Appends to the list without clearing it. A null sql does nothing, and an error
                // part-way leaves the rows loaded so far in the list.
                if (sql != null)
                {
                    MqEventLog.LogInformation("VNDataStore.Load, loading items of type " + typeof(T).ToString() + " into a list using sql: " + sql.ToString());
                    using (DataSet ds = ExecuteQuery(sql))
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            foreach (DataRow tmpRow in ds.Tables[0].Rows)
                            {
                                T tmp = new T();
                                tmp.Load(tmpRow);
                                list.Add(tmp);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        /// <summary>
        /// Loads the object (T) from the query (sql) using the Load method of the 'T'
        /// </summary>
        /// <typeparam name="T">The type of object: It HAS to implement IDataLoadable</typeparam>
        /// <param name="sql">The query</param>
        /// <param name="objectToLoad">The object to load.</param>
        public bool Load<T>(SQLStatementBuilder sql, T objectToLoad) where T : IDataLoadable
        {
            bool ret = false;
            try
            {
                // Only the first row is used; false means null input, no row, or an error that was
                // logged.
                if (sql != null && objectToLoad != null)
                {
                    using (DataSet ds = ExecuteQuery(sql))
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            DataRow tmpRow = ds.Tables[0].Rows[0];
                            objectToLoad.Load(tmpRow);
                            ret = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        public DBTable GetTable(string tableName)
        {
            // Creates a new DBTable wrapper around this store on each call.
            return new DBTable(this, tableName);
        }

        public int GetCount(SQLStatement sql)
        {
            int count = 0;
            // A select list containing "DISTINCT " (any case, trailing space needed) is counted by
            // fetching every row, so "DISTINCT nDSType" takes the row path. Any other select runs
            // the scalar count query from GetCountSQL.
            if (sql.Select.IndexOf("DISTINCT ", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                count = GetRowCount(sql);
            }
            else
            {
                SQLStatement countSQL = sql.GetCountSQL();
                count = MqCenUtils.IfNullL(this.ExecuteScalar(countSQL.GetSQL()));
            }
            return count;
        }

        public int GetRowCount(SQLStatementBuilder sql)
        {
            return GetRowCount(sql.GetSQL());
        }

        /// <summary>
        /// Loads the whole result into memory just to count it; gives 0 when the query fails.
        /// </summary>
        public int GetRowCount(SQLStatement sql)
        {
            int count = 0;
            DataSet ds = this.ExecuteQuery(sql.GetSQL());
            if (ds != null && ds.Tables.Count > 0)
            {
                count = ds.Tables[0].Rows.Count;
            }
            return count;
        }

        public VNDataRow GetRow(SQLStatementBuilder sql)
        {
            return GetRow(sql.GetSQL());
        }

        /// <summary>
        /// Wraps the first row of the result, or returns null for a null statement or an empty or
        /// failed result.
        /// </summary>
        public VNDataRow GetRow(SQLStatement sql)
        {
            VNDataRow ret = null;
            if (sql != null)
            {
                DataSet ds = this.ExecuteQuery(sql.GetSQL());
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    ret = new VNDataRow(ds.Tables[0].Rows[0]);
                }
            }
            return ret;
        }

        /// <summary>
        /// Only SQL Server stores are really tested: with a non-blank name and server, it runs
        /// SELECT 1 and succeeds when a value comes back. Provider code 0 counts as failed, and
        /// every other provider counts as reachable without a query. Init uses the result to decide
        /// on the AltLocation fallback.
        /// </summary>
        public bool TestConnection()
        {
            bool ret = false;
            try
            {
                if (ProviderType == (int)ProviderTypeEnum.cenSQLServerDataStore)
                {
                    if (!string.IsNullOrWhiteSpace(this.DataStoreName) && !string.IsNullOrWhiteSpace(this.Server))
                    {
                        string sql = "SELECT 1";
                        var result = this.ExecuteScalar(sql);
                        if (result != null)
                            ret = true;
                    }
                }
                else if (ProviderType == 0)
                {
                    ret = false;
                }
                else
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Returns the command timeout in seconds: 30 unless HKLM holds a TimeoutCommand value
        /// under the server key. The first call stores the result in GlobalVariables and later
        /// calls read only that cache, so a registry change is not seen while a cached value
        /// exists. If the value cannot be converted, the error is logged, 30 is returned and
        /// nothing is cached, so the next call reads the registry again.
        /// </summary>
        public static int GetCommandTimeout()
        {
            int timeout = 30; //default command timeout
            try
            {
                if (!GlobalVariables.Exists(VNDataStore.TIMEOUTCOMMAND))
                {
                    var regKey = Registry.LocalMachine.OpenSubKey(SERVER_REGISTRYKEY, false);
                    if (regKey != null)
                    {
                        object t = regKey.GetValue(VNDataStore.TIMEOUTCOMMAND);
                        if (t != null)
                        {
                            timeout = Convert.ToInt32(t);
                            MqEventLog.LogInformation("Using custom timeout command: " + timeout, MqEventLog.EventLogLevel.Minimal);
                        }
                    }
                    GlobalVariables.Set(VNDataStore.TIMEOUTCOMMAND, timeout);
                }
                else
                {
                    timeout = GlobalVariables.GetL(VNDataStore.TIMEOUTCOMMAND);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return timeout;
        }

        /// <summary>
        /// Copies the wrapped store's settings into a new DataStoreInfo, setting Crypt empty and
        /// leaving AltLocation as the class default. Windows authentication is inferred from the
        /// SSPI text in the connection string. An error is logged and leaves the fields set so far;
        /// null comes back only if the object itself could not be created.
        /// </summary>
        public DataStoreInfo ToDSInfo()
        {
            DataStoreInfo ret = null;
            try
            {
                ret = new DataStoreInfo();
                ret.AltConnString = this._oMQDataStore.AltConnString;
                ret.AltConnStringOperation = (int)_oMQDataStore.AltConnStringOperation;
                ret.Crypt = "";
                ret.DSType = (int)this._oMQDataStore.DataStoreType;
                ret.Location = this._oMQDataStore.Location;
                ret.Name = this._oMQDataStore.DataStoreName;
                ret.Password = _oMQDataStore.Password;
                ret.Provider = (int)_oMQDataStore.get_GeneralProviderType();
                ret.Username = _oMQDataStore.UserName;
                if (_oMQDataStore.ConnectionString().Contains(VNDataStore.SQL_WIN_AUTH))
                {
                    //windows authentication
                    ret.WindowsAuthentication = true;
                }
                else
                {
                    ret.WindowsAuthentication = false;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        public string Collation()
        {
            string ret = "";
            try
            {
                string fieldName = "collation_name";
                // Reads the database's collation from SQL Server's sys.databases, doubling quotes
                // in the name so "a'b" is matched as 'a''b'. Returns "" when no row matches or on
                // error.
                string sSQL = "SELECT " + fieldName + " FROM sys.databases WHERE name='" + (DatabaseName ?? "").Replace("'", "''") + "'";
                DataSet ds = this.ExecuteQuery(sSQL);
                using (DataTable dt = ds.Tables[0])
                {
                    if (dt.Rows.Count > 0)
                    {
                        DataRow dr = dt.Rows[0];
                        ret = VNDataRow.Get(dr, fieldName);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Lists names from INFORMATION_SCHEMA.TABLES, which includes views as well as base tables.
        /// An error, including a failed query with no result table, is logged, and the names
        /// collected so far are returned.
        /// </summary>
        public List<string> DataTables()
        {
            List<string> ret = new List<string>();
            try
            {
                string sSQL = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES";
                DataSet ds = this.ExecuteQuery(sSQL);
                if (ds != null)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        ret.Add(VNDataRow.Get(dr, "TABLE_NAME"));
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        /// <summary>
        /// Registers dsInfo in project projID by inserting into tblProjectDS on licDB, not on this
        /// store, unless Exists finds a row of the same type. Security is stored as "internal" with
        /// security DB and order 0, which the row constructor reads back as user "internal" with an
        /// empty password. The insert runs through ExecuteQuery, so a failure is only logged.
        /// </summary>
        public void Add(DataStoreInfo dsInfo, int projID, VNDataStore licDB)
        {
            if (!Exists(dsInfo, projID, licDB))
            {
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.Start_Insert(TBL_PROJECT_DS);
                sql.AddInsertField(FIELD_PROJ_ID, projID);
                sql.AddInsertField(FIELD_NAME, dsInfo.Name);
                sql.AddInsertField(FIELD_LOCATION, dsInfo.Location);
                sql.AddInsertField(FLD_ALTLOCATION, dsInfo.AltLocation);
                sql.AddInsertField(FIELD_DS_TYPE, dsInfo.DSType);
                sql.AddInsertField(FIELD_PROVIDER_TYPE, dsInfo.Provider);
                sql.AddInsertField(FIELD_SECURITY_DB, 0);
                sql.AddInsertField(FIELD_SECURITY_ACCESS, "internal");
                sql.AddInsertField(FIELD_ALT_CONN_STRING, dsInfo.AltConnString);
                sql.AddInsertField(FIELD_ALT_CONN_STRING_OPERATION, dsInfo.AltConnStringOperation);
                sql.AddInsertField(FIELD_ORDER, 0);
                sql.FinishInsert();
                licDB.ExecuteQuery(sql);
            }
        }
        /// <summary>
        /// Check to see if datastore exists in the specified project.
        /// </summary>
        /// <param name="dsInfo"></param>
        /// <param name="projID"></param>
        /// <param name="licDB"></param>
        /// <returns></returns>
        private bool Exists(DataStoreInfo dsInfo, int projID, VNDataStore licDB)
        {
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.Select(FIELD_DS_TYPE, TBL_PROJECT_DS, 1);
            sql.AddEqualCondition(FIELD_PROJ_ID, projID);
            sql.AddEqualCondition(FIELD_DS_TYPE, dsInfo.DSType);
            // Selects one nDSType for the project and type. A missing row yields
            // DBTable.ID_NotFound, which differs from the requested type and so reads as absent.
            int dsType = licDB.Execute_GetID(sql.GetSQL());
            if (dsType == dsInfo.DSType)
            {
                return true;
            }
            return false;
        }
    }

}
