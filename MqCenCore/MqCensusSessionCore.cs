/*
 * Manages a user's session on an installation. OpenSession and OpenTrustedSession both first call
 * OpenInstallation, which drops any earlier session, connects to the licence database named by the
 * session-info file and finds the enabled user row. Each then applies its own credential check and
 * either calls Start, which loads the installation's stores, the project list and the settings
 * manager, or closes the session again. Projects are opened through the session, which remembers
 * the last one for CloseProject, and CloseSession clears user and project state.
 */
using CyneZo;
using MqDBTools404;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Security.Cryptography;
using System.Text;

namespace MqCenCore
{
    /// <summary>
    /// A user's session on an installation. The session-info file names the installation's
    /// licence database (Server, Database, User, Password encrypted with the product's key), its
    /// AuthenticationCode and PublicURL. The licence database holds the users (tblUsers), the
    /// projects (tblProjects) and their data stores (tblProjectDS; project 0 holds the
    /// installation's own stores).
    /// </summary>
    public partial class MqCensusSessionCore
    {
        private const string TBL_USERS = "tblUsers";
        private const string TBL_PROJECTS = "tblProjects";
        private const string TBL_PROJECT_DS = "tblProjectDS";

        /// <summary>
        /// Key/value pairs read from the session-info file, used later for the AuthenticationCode
        /// check and for PublicURL.
        /// </summary>
        private Dictionary<string, string> _sessionInfo;
        private VNDataStoreCollection _dataStores;
        /// <summary>
        /// The project opened last; CloseProject closes only this one.
        /// </summary>
        private VNProject _currentProject;

        public MqCensusSessionCore()
        {
        }

        public int UserID { get; private set; }
        public string UserName { get; private set; } = "";
        public bool IsAdministrator { get; private set; }
        public ProjectCollection Projects { get; private set; }
        public ConfigurationItemManager Settings { get; private set; }
        /// <summary>
        /// Set in OpenInstallation; settings, user options and data-store lists all query through
        /// it.
        /// </summary>
        internal VNDataStore LicenceStore { get; private set; }

        /// <summary>Opens the session when the password is that of an enabled user.</summary>
        public bool OpenSession(string user, string password, string cenSessionFile)
        {
            // userRow is null when the licence database cannot be reached or no enabled user has
            // that name, and both cases are refused the same way as a wrong password.
            DataRow userRow = OpenInstallation(user, cenSessionFile);
            if (userRow == null || VNDataRow.Get(userRow, "tPassword") != PasswordHash(user, password))
            {
                MqEventLog.LogWarning("Logon refused for user " + user);
                // CloseSession resets the user and project state, so a refused logon leaves UserID
                // at 0.
                CloseSession();
                return false;
            }
            return Start(userRow);
        }

        /// <summary>
        /// Opens a session for an enabled user without a password, for programs that hold the
        /// installation's AuthenticationCode.
        /// </summary>
        public bool OpenTrustedSession(string user, string cenSessionFile, string key)
        {
            DataRow userRow = OpenInstallation(user, cenSessionFile);
            string code = VNLogonInfoFile.Value(_sessionInfo, "AuthenticationCode");
            // An empty or missing AuthenticationCode refuses every trusted session; otherwise the
            // key must match exactly, including case.
            if (userRow == null || string.IsNullOrEmpty(code) || key != code)
            {
                MqEventLog.LogWarning("Trusted session refused for user " + user);
                CloseSession();
                return false;
            }
            return Start(userRow);
        }

        /// <summary>The stored form of a password: SHA-256 (hex) of "lower-case user name:password".</summary>
        private static string PasswordHash(string user, string password)
        {
            using (var sha = SHA256.Create())
            {
                // For user "Admin" with password "pw" the hashed text is "admin:pw" in UTF-8, so
                // the user name's case does not change the hash but the password's case does. A
                // null user is hashed as an empty name.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes((user ?? "").ToLowerInvariant() + ":" + password));
                // BitConverter gives pairs such as "0A-1F"; removing the dashes and lower-casing
                // gives 64 hex digits. OpenSession's comparison is case-sensitive, so tPassword
                // must hold lower-case hex.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private DataRow OpenInstallation(string user, string cenSessionFile)
        {
            // Any earlier session is closed first, so a failed open never leaves the previous user
            // logged on.
            CloseSession();
            _sessionInfo = VNLogonInfoFile.ReadValues(cenSessionFile);
            var info = new DataStoreInfo
            {
                Name = VNLogonInfoFile.Value(_sessionInfo, "Database"),
                Location = VNLogonInfoFile.Value(_sessionInfo, "Server"),
                DSType = (int)VNDataStore.DataStoreType.cenLicenses,
                Provider = (int)VNDataStore.ProviderTypeEnum.cenSQLServerDataStore,
                Username = VNLogonInfoFile.Value(_sessionInfo, "User"),
                Password = MqCenUtils.Decrypt(VNLogonInfoFile.Value(_sessionInfo, "Password"))
            };
            LicenceStore = new VNDataStore(info);
            if (!LicenceStore.TestConnection())
            {
                // A connection failure is returned as no user row, so the callers refuse the
                // logon.
                return null;
            }
            var sql = new SQLStatementBuilder();
            sql.SelectAll(TBL_USERS);
            // A null name is matched as "", and disabled users are never returned.
            sql.AddEqualCondition("tName", user ?? "");
            sql.AddEqualCondition("fEnabled", true);
            // A null from GetRow is passed on as a null row.
            return LicenceStore.GetRow(sql)?.DataRow;
        }

        private bool Start(DataRow userRow)
        {
            UserID = VNDataRow.GetL(userRow, "nID");
            UserName = VNDataRow.Get(userRow, "tName");
            IsAdministrator = VNDataRow.GetB(userRow, "fAdmin");
            // Loads the installation's stores, so DataStore returns them once the session has
            // started.
            _dataStores = LoadDataStores(0);
            // Loads every row of tblProjects in nID order, with no condition on the user.
            Projects = new ProjectCollection(this, LicenceStore.ExecuteQuery("SELECT * FROM [" + TBL_PROJECTS + "] ORDER BY [nID]"));
            Settings = new ConfigurationItemManager(this);
            return true;
        }

        /// <summary>The stores a project (0: the installation) has in tblProjectDS, the licence store among them.</summary>
        internal VNDataStoreCollection LoadDataStores(int projectID)
        {
            var stores = new CMqDataStoreCollection();
            // The licence store always comes first, followed by the project's own stores in nOrder
            // order.
            stores.Add(LicenceStore.MQDataStore);
            var sql = new SQLStatementBuilder();
            sql.SelectAll(TBL_PROJECT_DS);
            sql.AddEqualCondition("nProjectId", projectID);
            sql.Sort("nOrder");
            foreach (DataRow row in LicenceStore.ExecuteQuery(sql).Tables[0].Rows)
            {
                stores.Add(new VNDataStore(row).MQDataStore);
            }
            return new VNDataStoreCollection(stores);
        }

        public int GetUserID()
        {
            return UserID;
        }

        /// <summary>A store of the installation, e.g. the users or licences store.</summary>
        public VNDataStore DataStore(VNDataStore.DataStoreType type)
        {
            // Returns null before a session starts or after CloseSession.
            return _dataStores?.Get(type);
        }

        public string PublicURL()
        {
            return VNLogonInfoFile.Value(_sessionInfo, "PublicURL");
        }

        public VNProject OpenProject(VNProject.ProjTemplate template)
        {
            // When there is no session (Projects is null) or the project is unknown, Open logs a
            // warning and returns null.
            return Open(Projects?.Get(template));
        }

        public VNProject OpenProject(string name, bool withCommit)
        {
            return Open(Projects?.Get(name));
        }

        public VNProject OpenProject(int projectID, bool withCommit)
        {
            return Open(Projects?.Get(projectID));
        }

        private VNProject Open(VNProject project)
        {
            if (project == null)
            {
                MqEventLog.LogWarning("MqCensusSessionCore.OpenProject, no such project for user " + UserName);
                return null;
            }
            // Any earlier current project is not closed here; only the reference moves to this
            // one.
            project.Open();
            _currentProject = project;
            return project;
        }

        /// <summary>Closes the project opened last.</summary>
        public void CloseProject()
        {
            _currentProject?.Close();
            _currentProject = null;
        }

        /// <summary>Drops what the projects hold; each query opens its own connection.</summary>
        public void CloseAllConnections()
        {
            if (Projects != null)
            {
                foreach (VNProject project in Projects)
                {
                    project.Close();
                }
            }
        }

        public void CloseSession()
        {
            // Closes every project before the references to them are cleared.
            CloseAllConnections();
            _currentProject = null;
            Projects = null;
            Settings = null;
            _features = null;
            _dataStores = null;
            // A UserID of 0 and an empty name mark that no user is logged on.
            UserID = 0;
            UserName = "";
        }
    }
}
