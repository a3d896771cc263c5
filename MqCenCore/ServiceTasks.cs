using CyneZo;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace MqCenCore
{
    /// <summary>What a setup run is for.</summary>
    public class SetupParams
    {
        /// <summary>The service's cycle runs it, not a person.</summary>
        public bool ExecutedFromDailyTask { get; set; }
    }

    /// <summary>Sets up the installation: the folders that imports, export connectors and web templates use.</summary>
    public class ApplicationSetup
    {
        public void Setup(SetupParams setupParams)
        {
            foreach (string folder in new[] { VIZORInstallationPaths.ExternalImportsFolder(), VIZORInstallationPaths.DataExportFolder(), VIZORInstallationPaths.WebTemplatesFolder() })
            {
                Directory.CreateDirectory(folder);
            }
            MqEventLog.LogInformation("ApplicationSetup.Setup done" + (setupParams.ExecutedFromDailyTask ? " by the scheduled task" : ""));
        }
    }

    /// <summary>
    /// Checks the computer the installation runs on: at least MIN_FREE_PERCENT of the installation
    /// folder's disk is free, and every project's data store answers. Failed checks are logged as
    /// warnings and sent to the system notifications address.
    /// </summary>
    public class VIZORComputerHealthMonitor
    {
        private const long MIN_FREE_PERCENT = 10;
        private readonly MqCensusSessionCore _session;

        public VIZORComputerHealthMonitor(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void ExecuteChecks()
        {
            var problems = new List<string>();
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(VIZORInstallationPaths.InstallationFolder())));
            long freePercent = drive.AvailableFreeSpace * 100 / drive.TotalSize;
            if (freePercent < MIN_FREE_PERCENT)
            {
                problems.Add("Only " + freePercent + "% of the disk " + drive.Name + " is free.");
            }
            foreach (VNProject project in _session.Projects)
            {
                if (project.DataStore(VNDataStore.DataStoreType.cenDat)?.TestConnection() != true)
                {
                    problems.Add("The data store of the project " + project.Name + " does not answer.");
                }
            }
            if (problems.Count == 0)
            {
                MqEventLog.LogInformation("Health checks passed: " + freePercent + "% of the disk is free and every data store answers.");
                return;
            }
            MqEventLog.LogWarning("Health checks failed: " + string.Join(" ", problems));
            new SystemNotificationSender(_session).Send("Health checks of " + Environment.MachineName + " failed", string.Join("\n", problems));
        }
    }

    /// <summary>
    /// Prepares a data export connector's folder: made when missing, with the local connector
    /// program (EXPORTER_EXE, beside this library) copied in when it is not there.
    /// </summary>
    public class ExtConnectorSetup
    {
        public const string EXPORTER_EXE = "VNExtConnector.exe";

        public void Setup(string folder)
        {
            Directory.CreateDirectory(folder);
            string program = Path.Combine(Path.GetDirectoryName(typeof(ExtConnectorSetup).Assembly.Location), EXPORTER_EXE);
            if (!File.Exists(Path.Combine(folder, EXPORTER_EXE)) && File.Exists(program))
            {
                File.Copy(program, Path.Combine(folder, EXPORTER_EXE));
            }
        }
    }

    /// <summary>
    /// Runs the installation's import definitions (tblImportDefinitions of the definitions store)
    /// in a trusted session of the service's user. A definition's files (its file mask in its
    /// folder under the data export folder; .xml files are read as data sets, others as CSV) go
    /// into its project: the columns map to fields as tblFieldMap_ImpRule says for the
    /// definition's ID, and a row updates the record whose field holds its key column's value, or
    /// else makes a new one.
    /// </summary>
    public class ImportManagerTool
    {
        private const string TBL_IMPORT_DEFINITIONS = "tblImportDefinitions";

        public enum ImportRuleID
        {
            MapPaths_ConfigMgrSWInventory = 201,
            ConfigMgrSWInventoryXml = 202,
            MapPaths_ConfigMgrInventory = 203,
            ConfigMgrInventoryXml = 204,
            ConfigMgrUsers = 205,
            ConfigMgrGroups = 206,
            ConfigMgrGroupMembers = 207,
            MapPaths_SWInvFiles = 208,
            SWInventoryXmlFiles = 209,
            CSVFileCenExport = 210,
            CSVFileVectorInventory = 211,
            MapPaths_CSVSWDiscovery = 212,
            MapPaths_SolarWindsInvScans = 213,
            SolarWindsSQLInventory = 214
        }

        /// <summary>Runs the definition; how many rows it imported (0 when the installation does not define it).</summary>
        public int Import(ImportRuleID id)
        {
            var session = new MqCensusSessionCore();
            var logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (!session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, Database.AuthenticationCode))
            {
                return 0;
            }
            try
            {
                return Import(session, id);
            }
            finally
            {
                session.CloseSession();
            }
        }

        private static int Import(MqCensusSessionCore session, ImportRuleID id)
        {
            VNDataStore definitions = session.DataStore(VNDataStore.DataStoreType.cenDef);
            var sql = new SQLStatementBuilder();
            sql.SelectAll(TBL_IMPORT_DEFINITIONS);
            sql.AddEqualCondition("nID", (int)id);
            DataRow definition = definitions.GetRow(sql)?.DataRow;
            if (definition == null)
            {
                MqEventLog.LogInformation("ImportManagerTool: the installation has no import definition " + (int)id + " (" + id + ")");
                return 0;
            }
            VNProject project = session.Projects.Get(VNDataRow.GetL(definition, "nProjectID"));
            var map = new SQLStatementBuilder();
            map.SelectAll(ImportRule.TBL_FIELD_MAP);
            map.AddEqualCondition("nID", (int)id);
            Dictionary<string, Field> columns = definitions.ExecuteQuery(map).Tables[0].Rows.Cast<DataRow>()
                .Where(c => project.Fields.Exists(VNDataRow.GetL(c, "nFieldID")))
                .ToDictionary(c => VNDataRow.Get(c, "tExternalFieldName"), c => project.Fields.GetField(VNDataRow.GetL(c, "nFieldID")), StringComparer.OrdinalIgnoreCase);
            string keyColumn = VNDataRow.Get(definition, "tKeyColumn");
            string folder = Path.Combine(VIZORInstallationPaths.DataExportFolder(), VNDataRow.Get(definition, "tSourceFolder"));
            int imported = 0;
            foreach (string file in Directory.Exists(folder) ? Directory.GetFiles(folder, VNDataRow.Get(definition, "tFileMask")).OrderBy(f => f) : Enumerable.Empty<string>())
            {
                DataTable rows = ReadFile(file);
                foreach (DataRow row in rows.Rows)
                {
                    FieldValueCollection values = project.FieldValuesToSave();
                    foreach (KeyValuePair<string, Field> column in columns.Where(c => rows.Columns.Contains(c.Key)))
                    {
                        values.Add(column.Value, row[column.Key]);
                    }
                    string key = rows.Columns.Contains(keyColumn) ? MqCenUtils.IfNull(row[keyColumn]) : "";
                    DtsRecord record = key == "" || !columns.ContainsKey(keyColumn) ? null : project.Records.GetRecord(columns[keyColumn], key);
                    if (record == null ? project.Records.Create(values) > 0 : record.Update(values))
                    {
                        imported++;
                    }
                }
            }
            MqEventLog.LogInformation("ImportManagerTool: " + imported + " rows of " + folder + " imported by the definition " + VNDataRow.Get(definition, "tName"));
            return imported;
        }

        private static DataTable ReadFile(string file)
        {
            if (!string.Equals(Path.GetExtension(file), ".xml", StringComparison.OrdinalIgnoreCase))
            {
                return CSV.CSVFileToDataSet(file);
            }
            var data = new DataSet();
            data.ReadXml(file);
            return data.Tables.Count > 0 ? data.Tables[0] : new DataTable();
        }
    }

    /// <summary>The sample data a new installation comes with: records of any project whose FLD_SAMPLE_DATA field is set.</summary>
    public class SampleData
    {
        public const string FLD_SAMPLE_DATA = "fSampleData";
        private readonly MqCensusSessionCore _session;

        public SampleData(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void Remove()
        {
            foreach (VNProject project in _session.Projects)
            {
                Field sample = project.Fields.GetField(FLD_SAMPLE_DATA);
                if (sample != null)
                {
                    var sql = new SQLStatementBuilder();
                    sql.AddEqualCondition(sample.Name, true);
                    int[] ids = project.Records.GetIDs(sql);
                    var messages = new List<string>();
                    project.Records.Delete(ids, ref messages);
                    MqEventLog.LogInformation("SampleData.Remove: removed " + ids.Length + " records of " + project.Name);
                }
            }
        }
    }

    /// <summary>Makes the web views asked for (fPending): a view's address is /connect/view/ and its name.</summary>
    public class WebViewGenerator
    {
        private const string TBL_WEB_VIEWS = "tblWebViews";
        private const string VIEWS_PATH = "/connect/view/";
        private readonly MqCensusSessionCore _session;

        public WebViewGenerator(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void GeneratePending()
        {
            var pending = new SQLStatementBuilder();
            pending.SelectAll(TBL_WEB_VIEWS);
            pending.AddEqualCondition("fPending", true);
            foreach (DataRow row in _session.LicenceStore.ExecuteQuery(pending).Tables[0].Rows)
            {
                var sql = new SQLStatementBuilder();
                sql.Start_Update(TBL_WEB_VIEWS);
                sql.AddUpdateSet("tURL", VIEWS_PATH + Uri.EscapeDataString(VNDataRow.Get(row, "tName")));
                sql.AddUpdateSet("fPending", false);
                sql.AddEqualCondition("nID", VNDataRow.GetL(row, "nID"));
                _session.LicenceStore.ExecuteNonQuery(sql);
                MqEventLog.LogInformation("WebViewGenerator: generated the web view " + VNDataRow.Get(row, "tName"));
            }
        }
    }

    /// <summary>Upkeep of the people's accounts.</summary>
    public static class UsersSetupData
    {
        /// <summary>
        /// A person (a row with the ID, Last_Imported_Date and Needs_Attention_Not_Seen_Recently
        /// columns) last imported more than the days ago and not yet marked gets the state and is
        /// marked as needing attention.
        /// </summary>
        public static void SetUserNotSeenRecently(VNProject prjUsers, DataRow row, int daysNotSeenSince, UserAccount.State newState)
        {
            if (VNDataRow.GetD(row, UserAccount.DtsFields.Last_Imported_Date.Name) < DateTime.Now.AddDays(-daysNotSeenSince)
                && VNDataRow.GetL(row, UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently.Name) != (int)YesNo.Values.Yes)
            {
                FieldValueCollection values = prjUsers.FieldValuesToSave();
                values.Add(UserAccount.DtsFields.State, (int)newState);
                values.Add(UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently, (int)YesNo.Values.Yes);
                int id = VNDataRow.GetL(row, UserAccount.DtsFields.ID.Name);
                prjUsers.Records.Update(id, values);
                MqEventLog.LogInformation("Person " + id + " was not seen for " + daysNotSeenSince + " days: state " + newState);
            }
        }
    }

    /// <summary>
    /// The installation's edition and licensed options. The product's licence is not among these
    /// files: every installation reads as the Standard edition with no options, so whatever asks
    /// for another edition or an option is refused.
    /// </summary>
    public class VIZOREdition
    {
        public enum EditionEnum
        {
            Standard = 1,
            Enterprice = 2
        }

        public enum Option
        {
            K12Edition = 1
        }

        public EditionEnum Edition { get; } = EditionEnum.Standard;
        public List<int> Options { get; } = new List<int>();
    }

    public partial class MqCensusSessionCore
    {
        public VIZOREdition Edition
        {
            get { return new VIZOREdition(); }
        }
    }

    /// <summary>
    /// The OAuth 2 tokens of an integration's record of the Configuration project: made for a
    /// record, it refreshes the record's access token at its token endpoint (TokenEnd) with its
    /// refresh token and client (ClientID, SecretKey), and keeps the new tokens and their
    /// expiration in the record. A refusal is logged.
    /// </summary>
    public class Oauth2
    {
        public Oauth2()
        {
        }

        /// <summary>Keeps an integration's tokens on its record (the refresh token stays when none is given).</summary>
        public void SaveToken(string accessToken, string refreshToken, DtsRecord record)
        {
            FieldValueCollection values = record.FieldValuesToSave();
            values.Add(ConfigurationItem.DtsFields.AccessToken, accessToken);
            if (!string.IsNullOrEmpty(refreshToken))
            {
                values.Add(ConfigurationItem.DtsFields.RefreshToken, refreshToken);
            }
            record.Update(values);
        }

        public Oauth2(int configurationItemID, MqCensusSessionCore session)
        {
            RefreshToken(session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records.GetRecord(configurationItemID), true);
        }

        private string _accessToken;

        /// <summary>The access token the last refresh gave (null before, or when it was refused).</summary>
        public string GetToken()
        {
            return _accessToken;
        }

        /// <summary>
        /// Refreshes the record's access token at its token endpoint (TokenEnd, the tenant filled in)
        /// with its refresh token and client (ClientID and SecretKey, else the mail client's), keeping
        /// the new tokens and their expiration in the record when save is set.
        /// </summary>
        public void RefreshToken(DtsRecord record, bool save)
        {
            _accessToken = null;
            try
            {
                string clientID = record.GetFieldValueS(ConfigurationItem.DtsFields.ClientID);
                bool mailClient = string.IsNullOrEmpty(clientID);
                var form = new NameValueCollection
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", record.GetFieldValueS(ConfigurationItem.DtsFields.RefreshToken) },
                    { "client_id", mailClient ? record.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID) : clientID },
                    { "client_secret", record.GetFieldValueS(mailClient ? ConfigurationItem.DtsFields.MailSecret : ConfigurationItem.DtsFields.SecretKey) }
                };
                using (var client = new WebClient())
                {
                    string tokenEnd = string.Format(record.GetFieldValueS(ConfigurationItem.DtsFields.TokenEnd), record.GetFieldValueS(ConfigurationItem.DtsFields.TenantID));
                    JObject answer = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues(tokenEnd, form)));
                    _accessToken = (string)answer["access_token"];
                    if (save)
                    {
                        FieldValueCollection values = record.FieldValuesToSave();
                        values.Add(ConfigurationItem.DtsFields.AccessToken, _accessToken);
                        values.Add(ConfigurationItem.DtsFields.ExpirationDate, DateTime.Now.AddSeconds((int?)answer["expires_in"] ?? 0));
                        if (answer["refresh_token"] != null)
                        {
                            values.Add(ConfigurationItem.DtsFields.RefreshToken, (string)answer["refresh_token"]);
                        }
                        record.Update(values);
                    }
                    MqEventLog.LogInformation("Oauth2: refreshed the access token of " + record.GetFieldValueS(ConfigurationItem.DtsFields.Name));
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }
}
