/*
 * Reads installation settings and per-user options from the session's licence database.
 * ConfigurationItemManager finds a Setting by its number, which is the nID of a tblSettings row,
 * and returns its tValue text or converts it to an int or Yes/No. GetRecord and GetScheduledTask
 * only pair a record number with the session and run no query. MqUserOptions keys its rows by
 * setting and user, and SaveSettingValue updates a row that exists or inserts one otherwise.
 */
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>The installation's settings: rows of tblSettings in the licence database, by ID.</summary>
    public class ConfigurationItemManager
    {
        private const string TBL_SETTINGS = "tblSettings";

        /// <summary>
        /// Each value is the nID of its row in tblSettings, so a number must not be changed or
        /// reused.
        /// </summary>
        public enum Setting
        {
            ActionExecuteMode = 1,
            UseMultipleJobs = 2,
            AppConfigSetting_AssetSerialNumberUniqueFields = 3,
            GoogleWorkspaceVZIntegrationRecid = 4,
            UserLocalizedLanguage = 5,
            AzureAuthEnable = 6,
            UserProfileSetting = 7,
            ResourcesPath = 8,
            Create_automatic_user_account_YN = 9,
            ENABLE_GSUITE = 10,
            MsAuthEnabled = 11,
            DefaultCultureEditionCode = 12,
            UserAccount_UsersNotSeentSinceAlertDays = 13,
            ADDomain = 14,
            ADAdmin = 15,
            ADAdminPassword = 16,
            SystemNotificationsEmail = 17
        }

        private readonly MqCensusSessionCore _session;

        public ConfigurationItemManager(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>A settings record of the Configuration project.</summary>
        public ConfigurationItem GetRecord(ConfigurationItem.RecordIDs record)
        {
            // Nothing is read from the database here; the object gets only the session and the
            // record's number.
            return new ConfigurationItem(_session) { ID = (int)record };
        }

        /// <summary>A scheduled task of the Configuration project.</summary>
        public ScheduledTask GetScheduledTask(ConfigurationItem.RecordIDs record)
        {
            return new ScheduledTask(_session) { ID = (int)record };
        }

        /// <summary>The setting's value ("" when it is not set).</summary>
        public string GetSettingValue(Setting setting)
        {
            var sql = new SQLStatementBuilder();
            sql.Select("tValue", TBL_SETTINGS);
            sql.AddEqualCondition("nID", (int)setting);
            // ExecuteScalar gives null when no row matches, and IfNull turns that into "".
            return MqCenUtils.IfNull(_session.LicenceStore.ExecuteScalar(sql));
        }

        public int GetSettingValueL(Setting setting)
        {
            // The number is converted from the tValue text on every call.
            return MqCenUtils.IfNullL(GetSettingValue(setting));
        }

        public YesNo.Values GetSettingValueYN(Setting setting)
        {
            // Gives No for any value IfNullBoolean does not take as true, including an unset
            // setting.
            return MqCenUtils.IfNullBoolean(GetSettingValue(setting)) ? YesNo.Values.Yes : YesNo.Values.No;
        }
    }

    /// <summary>A user's own settings (e.g. the dashboard layout): rows of tblUserOptions.</summary>
    public class MqUserOptions
    {
        private const string TBL_USER_OPTIONS = "tblUserOptions";

        private readonly MqCensusSessionCore _session;

        public MqUserOptions(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>The user's value of the setting ("" when not saved).</summary>
        public string GetSettingValue(int settingID, int userID)
        {
            var sql = Where(settingID, userID);
            sql.Select("tValue", TBL_USER_OPTIONS);
            return MqCenUtils.IfNull(_session.LicenceStore.ExecuteScalar(sql));
        }

        public void SaveSettingValue(int settingID, int userID, string value)
        {
            var sql = Where(settingID, userID);
            // A separate condition builder is used for the existence check, so sql, which carries
            // the same conditions, is left for the update or insert.
            if (_session.LicenceStore.GetTable(TBL_USER_OPTIONS).RecordExists(Where(settingID, userID)))
            {
                sql.Start_Update(TBL_USER_OPTIONS);
            }
            else
            {
                sql.Start_Insert(TBL_USER_OPTIONS);
            }
            sql.AddUpdateSet("tValue", value);
            _session.LicenceStore.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// These two conditions pick out one option row: one setting for one user.
        /// </summary>
        private static SQLStatementBuilder Where(int settingID, int userID)
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition("nSettingID", settingID);
            sql.AddEqualCondition("nUserID", userID);
            return sql;
        }
    }
}
