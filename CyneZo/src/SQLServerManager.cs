/*
 * Prepares a SQL Server for the application: it connects to the master database with administrator
 * credentials, creates the application's SQL login and gives it the sysadmin server role.
 * InitializeForVZ runs these steps in that order and stops at the first failure. Each step opens
 * its own master data store through GetMasterDB. Values placed inside stored procedure calls pass
 * through QuoteName first.
 */
using MqUtilsNET;
using System;

namespace CyneZo
{
    public class SQLServerManager
    {

        #region SQL Server Constants
        /// <summary>
        /// Fixed login name created by InitializeForVZ; the try block only returns a literal.
        /// </summary>
        internal static string VZ_USERNAME
        {
            get
            {
                string strRetVal = "censusapplication";
                try
                {
                    return strRetVal;
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                    return strRetVal;
                }
            }
        }

        internal static string VZ_PASSWORD
        {
            get
            {
                string strRetVal = "<PASSWORD>";
                try
                {
                    return strRetVal;
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                    return strRetVal;
                }
            }
        }
        #endregion SQL Server Constants

        private string _sqlServerName;

        public SQLServerManager(string sqlServerName)
        {
            _sqlServerName = sqlServerName;
        }

        /// <summary>
        /// Returns true only when the login was created and added to sysadmin. msg explains a
        /// failed connection or a failed role step. When AddLogin fails or an exception occurs, msg
        /// stays empty and the detail is only in the event log.
        /// </summary>
        public bool InitializeForVZ(string saLogon, string saPassword, out string msg)
        {
            bool bRetVal = false;
            msg = "";

            try
            {
                var masterDB = GetMasterDB(saLogon, saPassword);
                if (masterDB.TestConnection())
                {
                    if (AddLogin(VZ_USERNAME, VZ_PASSWORD, saLogon, saPassword))
                    {
                        if (AddUserToSysAdmins(VZ_USERNAME, saLogon, saPassword))
                        {
                            bRetVal = true;
                        }
                        else
                        {
                            msg = "Could not add the SQL Server logon " + VZ_USERNAME + " to the SysAdmins role.";
                        }
                    }
                }
                else
                {
                    msg = "Cannot connect to the master database in the SQL Server " + _sqlServerName;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return bRetVal;
        }

        public bool AddLogin(string newLogon, string newLogonPassword, string saLogon, string saPassword)
        {
            bool bRetVal = false;
            try
            {
                // Creates the login with sp_addlogin, then sets its password again with
                // sp_password, passing NULL as the old password.
                string cmd = string.Concat(new string[] { "sp_addlogin [", QuoteName(newLogon), "],[", QuoteName(newLogonPassword), "]" });

                var masterDB = GetMasterDB(saLogon, saPassword);
                masterDB.ExecuteNonQuery(cmd);
                MqEventLog.LogInformation("Executed the command to create the new logon " + newLogon);

                cmd = string.Concat(new string[] { "sp_password NULL,[", QuoteName(newLogonPassword), "],[", QuoteName(newLogon), "]" });
                masterDB.ExecuteNonQuery(cmd);
                bRetVal = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return bRetVal;
        }

        /// <summary>
        /// Targets the master database on the server given to the constructor, using the SQL Server
        /// provider and the caller's credentials.
        /// </summary>
        private VNDataStore GetMasterDB(string saLogon, string saPassword)
        {
            var dsInfo = new DataStoreInfo() { DSType = (int)VNDataStore.DataStoreType.NotDefined, Location = _sqlServerName, Name = "master", Provider = (int)VNDataStore.ProviderTypeEnum.cenSQLServerDataStore, Username = saLogon, Password = saPassword };
            return new VNDataStore(dsInfo);
        }

        public bool AddUserToSysAdmins(string logonToAdd, string saLogon, string saPassword)
        {
            bool bRetVal = false;
            try
            {
                // Adds the login to the fixed sysadmin server role.
                var cmd = "sp_addsrvrolemember [" + QuoteName(logonToAdd) + "], 'sysadmin'";
                var masterDB = GetMasterDB(saLogon, saPassword);
                masterDB.ExecuteNonQuery(cmd);
                bRetVal = true;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return bRetVal;
        }

        /// <summary>
        /// Doubles each closing bracket so the value stays inside its [ ] pair: "a]b" becomes
        /// "a]]b". A null value becomes an empty string.
        /// </summary>
        private static string QuoteName(string value)
        {
            return (value ?? "").Replace("]", "]]");
        }
    }
}
