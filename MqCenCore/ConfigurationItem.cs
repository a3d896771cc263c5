using CyneZo;
using MqUtilsNET;
using System.Collections.Generic;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// A configuration item of the installation: a record of the Configuration project, whose
    /// fields (DtsFields) hold the settings of an integration, a schedule or a feature.
    /// </summary>
    public class ConfigurationItem
    {
        /// <summary>The records of the integrations' settings.</summary>
        public enum RecordIDs
        {
            Axiom_Settings = 60,
            PowerSchoolSettings = 61,
            // The service's scheduled tasks.
            SCCM_Connector = 70,
            VectorDiscovery_Connector = 71,
            SolarWinds_Connector = 72,
            Vector_Network_Discovery = 73,
            Execute_Actions = 74,
            Depreciation_Calculator = 75,
            Assets_Inventory = 76,
            Change_the_Status_of_the_User_Not_Seen_Since = 77,
            Remove_sample_data_on_start_up = 78
        }

        /// <summary>What an integration of the IntegrationInfo project is (its Type; 2: a Google Workspace rule's).</summary>
        public enum IntegrationType
        {
            CLOUD = 2
        }

        /// <summary>What an integration of the IntegrationInfo project syncs from (its SourceType).</summary>
        public enum IntegrationSyncSource
        {
            GSUITE_CHROMEBOOKS = 5
        }

        /// <summary>The mail services a mail integration signs in to (its SourceType).</summary>
        public enum MessageSourceTypes
        {
            MS_Office_365 = 1,
            GSuite = 2
        }

        /// <summary>Configuration records read by the web apps.</summary>
        public enum DtsRecords
        {
            VectorDiscoverySettings = 40,
            SCCMSettings = 41
        }

        /// <summary>The logs of an import rule's record (their number: Log, Log2).</summary>
        public enum EImportLogType
        {
            Import = 1
        }

        /// <summary>Configuration records that the settings pages edit.</summary>
        public enum ConfigurationData
        {
            AddAssets = 32
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(1, "tName");
            public static readonly DeclaredDtsField AddAssetsFields = new DeclaredDtsField(2, "mAddAssetsFields");
            public static readonly DeclaredDtsField AddAssetsUniqueFields = new DeclaredDtsField(3, "mAddAssetsUniqueFields");
            public static readonly DeclaredDtsField EntitiesToSynchronize = new DeclaredDtsField(4, "mEntitiesToSynchronize");
            public static readonly DeclaredDtsField Type = new DeclaredDtsField(5, "nType");
            public static readonly DeclaredDtsField SourceType = new DeclaredDtsField(6, "nSourceType");
            public static readonly DeclaredDtsField Enabled = new DeclaredDtsField(7, "fEnabled");
            public static readonly DeclaredDtsField Log = new DeclaredDtsField(8, "mLog", "Log");
            public static readonly DeclaredDtsField Log2 = new DeclaredDtsField(9, "mLog2", "Log2");
            public static readonly DeclaredDtsField Total_Processed = new DeclaredDtsField(10, "nTotalProcessed");
            public static readonly DeclaredDtsField Total_Added = new DeclaredDtsField(11, "nTotalAdded");
            public static readonly DeclaredDtsField Total_Synchronized = new DeclaredDtsField(12, "nTotalSynchronized");
            public static readonly DeclaredDtsField Total_Processed2 = new DeclaredDtsField(13, "nTotalProcessed2");
            public static readonly DeclaredDtsField Total_Added2 = new DeclaredDtsField(14, "nTotalAdded2");
            public static readonly DeclaredDtsField Total_Synchronized2 = new DeclaredDtsField(15, "nTotalSynchronized2");
            public static readonly DeclaredDtsField LastImportedItem = new DeclaredDtsField(16, "tLastImportedItem");
            public static readonly DeclaredDtsField LastRun = new DeclaredDtsField(17, "dLastRun");
            public static readonly DeclaredDtsField MaximumItems = new DeclaredDtsField(18, "nMaximumItems");
            public static readonly DeclaredDtsField ImportFiles = new DeclaredDtsField(19, "tImportFiles", "ImportFiles");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(20, "nOrganization");
            public static readonly DeclaredDtsField TenantID = new DeclaredDtsField(21, "tTenantID");
            public static readonly DeclaredDtsField ClientID = new DeclaredDtsField(22, "tClientID");
            public static readonly DeclaredDtsField SecretKey = new DeclaredDtsField(23, "tSecretKey");
            public static readonly DeclaredDtsField ServiceURL = new DeclaredDtsField(24, "tServiceURL");
            public static readonly DeclaredDtsField UniqueFields = new DeclaredDtsField(25, "tUniqueFields");
            public static readonly DeclaredDtsField ImportNewItemsAndSync = new DeclaredDtsField(26, "nImportNewItemsAndSync");
            public static readonly DeclaredDtsField AllowUpdateFromImportSource = new DeclaredDtsField(27, "fAllowUpdateFromImportSource");
            public static readonly DeclaredDtsField Source_Filter_1 = new DeclaredDtsField(28, "mSourceFilter1");
            public static readonly DeclaredDtsField Source_Filter_2 = new DeclaredDtsField(29, "tSourceFilter2");
            public static readonly DeclaredDtsField SyncUsers = new DeclaredDtsField(30, "fSyncUsers");
            public static readonly DeclaredDtsField SyncCustomFields = new DeclaredDtsField(31, "nSyncCustomFields");
            public static readonly DeclaredDtsField Filter = new DeclaredDtsField(32, "tFilter");
            public static readonly DeclaredDtsField AddNewUserDepts = new DeclaredDtsField(33, "nAddNewUserDepts");
            public static readonly DeclaredDtsField Planned_End_Date = new DeclaredDtsField(34, "dPlannedEndDate");
            public static readonly DeclaredDtsField IntervalInMinutes = new DeclaredDtsField(35, "nIntervalInMinutes");
            public static readonly DeclaredDtsField ExpirationDate = new DeclaredDtsField(36, "dExpirationDate");
            public static readonly DeclaredDtsField TypesToImport_OneRoster = new DeclaredDtsField(37, "mTypesToImportOneRoster");
            public static readonly DeclaredDtsField TypesToImport_PowerSchool = new DeclaredDtsField(38, "mTypesToImportPowerSchool");
            public static readonly DeclaredDtsField UseLocalConnector = new DeclaredDtsField(39, "nUseLocalConnector");
            public static readonly DeclaredDtsField RunNow = new DeclaredDtsField(40, "nRunNow");
            public static readonly DeclaredDtsField AccessToken = new DeclaredDtsField(41, "tAccessToken");
            public static readonly DeclaredDtsField RefreshToken = new DeclaredDtsField(42, "tRefreshToken");
            public static readonly DeclaredDtsField TokenEnd = new DeclaredDtsField(43, "tTokenEnd");
            public static readonly DeclaredDtsField Change_the_Status_of_the_User_to = new DeclaredDtsField(44, "nChangeUserStatusTo");
            // A mail integration's (MqMailIntegration).
            public static readonly DeclaredDtsField EMailAddress = new DeclaredDtsField(45, "tEMailAddress");
            public static readonly DeclaredDtsField Mailbox = new DeclaredDtsField(46, "tMailbox");
            public static readonly DeclaredDtsField LastProcessedEmailUID = new DeclaredDtsField(47, "tLastProcessedEmailUID");
            public static readonly DeclaredDtsField TimeStamp = new DeclaredDtsField(48, "dTimeStamp");
            // A Google integration's.
            public static readonly DeclaredDtsField LostOU = new DeclaredDtsField(49, "tLostOU");
            public static readonly DeclaredDtsField UserFieldToMap = new DeclaredDtsField(50, "tUserFieldToMap");
            /// <summary>The integration's stored sign-in data (a Google token).</summary>
            public static readonly DeclaredDtsField Configuration = new DeclaredDtsField(51, "mConfiguration");
            // A mail integration's OAuth 2 consent (Office 365, Google).
            public static readonly DeclaredDtsField MailClientID = new DeclaredDtsField(52, "tMailClientID");
            public static readonly DeclaredDtsField MailSecret = new DeclaredDtsField(53, "tMailSecret");
            public static readonly DeclaredDtsField Scope = new DeclaredDtsField(54, "tScope");
            public static readonly DeclaredDtsField AuthEndPoint = new DeclaredDtsField(55, "tAuthEndPoint");
        }

        private int _id;
        private DtsRecord _record;

        public ConfigurationItem(MqCensusSessionCore session)
        {
            Session = session;
        }

        public MqCensusSessionCore Session { get; private set; }

        /// <summary>Whether the item is in use (a scheduled task: SetEnabledFromInterval).</summary>
        public YesNo.Values Enabled { get; set; }

        public int ID
        {
            get { return _id; }
            set { _id = value; _record = null; }
        }

        /// <summary>The item's record in the Configuration project (null when there is none).</summary>
        public DtsRecord DtsRecord
        {
            get
            {
                if (_record == null)
                {
                    _record = Session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems)?.Records.GetRecord(ID);
                }
                return _record;
            }
        }

        public MultiChoiceValues GetFieldValueMC(DeclaredDtsField field)
        {
            return DtsRecord.GetFieldValueMC(field);
        }
    }

    /// <summary>The installation's configuration items.</summary>
    public class ConfigurationItemCollection
    {
        private readonly MqCensusSessionCore _session;

        public ConfigurationItemCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        /// <summary>The IDs of the rules that import from Google.</summary>
        public IEnumerable<int> GetGoogleIntegrationIDs()
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)ImportRule.SourceSystemType.GOOGLE);
            return _session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records.GetIDs(sql);
        }
    }

    public partial class MqCensusSessionCore
    {
        public ConfigurationItemCollection ConfigurationItems
        {
            get { return new ConfigurationItemCollection(this); }
        }
    }

    /// <summary>
    /// What a discovery connector (SCCM, the product's discovery agents) may bring in: values of
    /// the Entities To Synchronize list, whose 1 (devices: Intune's, JAMF's computers), 8 (users),
    /// 10 (mobile devices) and 99 (Entra ID devices) the Azure and JAMF imports take.
    /// </summary>
    public enum DtsEntitiesToSynchronize
    {
        SCCM_Desktop = 2,
        SCCM_Laptop = 3,
        SCCM_Monitor = 4,
        SCCM_Printer = 5,
        SCCM_Server = 6,
        AppGal = 7,
        VectorDiscovery_Desktop = 9,
        VectorDiscovery_Server = 12,
        VectorDiscovery_NetworkAppliance = 11
    }

    /// <summary>
    /// The value of a multi-choice field: the names of its chosen values, stored joined with
    /// DELIMITER.
    /// </summary>
    public class MultiChoiceValues
    {
        public const char DELIMITER = ';';

        public MultiChoiceValues()
        {
        }

        public MultiChoiceValues(string encoded)
        {
            Values.AddRange((encoded ?? "").Split(DELIMITER).Select(v => v.Trim()).Where(v => v.Length > 0));
        }

        public List<string> Values { get; } = new List<string>();

        public string GetValue()
        {
            return string.Join(DELIMITER.ToString(), Values);
        }

        /// <summary>Puts the record's values in place of the macros (%field%) of the values.</summary>
        public void ResolveMacros(DtsRecord record, bool htmlEncode)
        {
            for (int i = 0; i < Values.Count; i++)
            {
                Values[i] = MqMacroHelper.Resolve(Values[i], record, htmlEncode);
            }
        }

        /// <summary>The IDs of the values in the field's choice list (names it lacks are left out).</summary>
        public List<int> ValueIDs(Field field)
        {
            return Values.Select(v => field.ChoiceValues.GetID(v)).Where(id => id != ChoiceTable.ID_NotFound).ToList();
        }
    }
}
