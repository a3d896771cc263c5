/*
 * Runs the cloud directory imports end to end and checks what they leave behind. Each test reseeds
 * the HTTP service from a JSON file, logs on as admin, switches rules 54 and 55 on or off, runs a
 * sync, and reads back the users, assets or new event log entries. The constructor lowers the
 * static log level. Dispose deletes the records the imports added, resets each rule's last run,
 * enabled flag and secret, and restores the level. Every test relies on that cleanup to start from
 * the same installation.
 */
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using RecordImporter;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Census.Tests.RecordImporterTests
{
    /// <summary>
    /// The Entra ID / Intune imports of the sample installation (rule 54: North District, the
    /// groups Staff and Students mapped, users and Intune and Entra ID devices; rule 55: South
    /// Academy, whose app may not read Intune) against the Microsoft stand-in
    /// (scripts/microsoft.sh), whose data each test starts from db/microsoft.json.
    /// </summary>
    public class AzureImportTests : IDisposable
    {
        /// <summary>
        /// Field initialisers run before the constructor body, so this holds the level from before
        /// the constructor lowers it; Dispose puts it back.
        /// </summary>
        private readonly MqEventLog.EventLogLevel _logLevel = MqEventLog.CurrentLogLevel;

        /// <summary>The imports trace every statement at the installation's level: these tests log warnings only.</summary>
        public AzureImportTests()
        {
            MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.WarningMessage;
        }

        /// <summary>The sample installation as it was: what the syncs added is taken out and the rules are due again.</summary>
        public void Dispose()
        {
            // Cleanup opens its own session because each test closes the one it used.
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            var messages = new System.Collections.Generic.List<string>();
            // Each pair is a project and a WHERE text for what the syncs may have added. For
            // assets that means those of rules 54 and 55. For users it means those with the two
            // test domains, except the record with ID 10, which is kept.
            foreach (var added in new[] { (session.Projects.Get(VNProject.ProjTemplate.Assets), "[nIntegrationSource] IN (54, 55)"),
                (session.Projects.GetUsersProject(), "([tEmail] LIKE '%@north.example' AND [nID]<>10) OR [tEmail] LIKE '%@south.example'") })
            {
                var sql = new SQLStatementBuilder();
                sql.AndToAllWhere(added.Item2);
                // GetIDs turns the WHERE text into record IDs, and Delete removes them.
                added.Item1.Records.Delete(added.Item1.Records.GetIDs(sql), ref messages);
            }
            foreach (int id in new[] { 54, 55 })
            {
                DtsRecord rule = ImportRuleCollection.Get(id, session).DtsRecord;
                // Clearing LastRun makes the rule due again; setting the enabled flag and the
                // secret undoes what single tests change.
                rule.UpdateField(ConfigurationItem.DtsFields.LastRun.ID, null);
                rule.UpdateField(ConfigurationItem.DtsFields.Enabled.ID, true);
                rule.UpdateField(ConfigurationItem.DtsFields.SecretKey.ID, "sample-graph-secret");
            }
            session.CloseSession();
            MqEventLog.CurrentLogLevel = _logLevel;
        }

        /// <summary>The stand-in holds the sample data again, changed as given.</summary>
        private static void Reseed(Action<JObject> change = null)
        {
            // The seed file is found relative to the test assembly's folder, three levels up.
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(AzureImportTests).Assembly.Location), "../../../db/microsoft.json")));
            // The optional change edits the parsed JSON before it is sent, letting a test alter
            // one tenant's users, groups or devices.
            change?.Invoke(data);
            using (var client = new WebClient())
            {
                // The seed endpoint comes from the base URL in CENSUS_GRAPH_URL, with "v1.0"
                // replaced by "_test/seed". The whole document is posted as the service's new
                // data.
                client.UploadString(Environment.GetEnvironmentVariable("CENSUS_GRAPH_URL").Replace("v1.0", "_test/seed"), data.ToString());
            }
        }

        private static DtsRecord User(MqCensusSessionCore session, string email)
        {
            // Users are found by their first email field; the tests expect null when no record has
            // it.
            return session.Projects.GetUsersProject().Records.GetRecord(UserAccount.DtsFields.Email_1, email);
        }

        /// <summary>The asset of that name (or serial number).</summary>
        private static DtsRecord Asset(MqCensusSessionCore session, string name, bool bySerial = false)
        {
            return session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(
                bySerial ? MqCenCore.Asset.DtsFields.SerialNumber : MqCenCore.Asset.DtsFields.Name, name);
        }

        private static string Values(DtsRecord record, params DeclaredDtsField[] fields)
        {
            // Values are joined with '|', so empty fields show as adjacent bars, as in "||||||".
            return string.Join("|", fields.Select(f => record.GetFieldValueS(f)));
        }

        private static void SetRule(MqCensusSessionCore session, int id, DeclaredDtsField field, object value)
        {
            // The field is written straight to the rule's stored record, so the change lasts until
            // Dispose resets it.
            ImportRuleCollection.Get(id, session).DtsRecord.UpdateField(field.ID, value);
        }

        private static int LogSize()
        {
            // This returns zero while the log does not exist, so every entry of the first run
            // counts as new.
            return EventLog.Exists(MqEventLog.EVENT_LOG) ? new EventLog(MqEventLog.EVENT_LOG).Entries.Count : 0;
        }

        /// <summary>Whether an entry written since the log had that many has the text.</summary>
        private static bool LoggedSince(int since, string text)
        {
            EventLogEntryCollection entries = new EventLog(MqEventLog.EVENT_LOG).Entries;
            // Only indexes since to Count - 1 are checked, which are the entries appended after
            // LogSize was read.
            return Enumerable.Range(since, entries.Count - since).Any(i => entries[i].Message.Contains(text));
        }

        [Fact]
        public void TheWebAppRunsTheSyncForItsClientAndReportsItsResult()
        {
            Reseed();
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            try
            {
                // With rule 55 off, only rule 54 runs and syncMS reports true. With 55 on again,
                // its tenant's missing device rights make the run report false.
                SetRule(session, 55, ConfigurationItem.DtsFields.Enabled, false);
                Assert.True(new VIZORWebAPIClient(session, "").syncMS(true));
                Assert.NotNull(User(session, "nora@north.example"));
                SetRule(session, 55, ConfigurationItem.DtsFields.Enabled, true);
                Assert.False(new VIZORWebAPIClient(session, "").syncMS(true));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void SyncAllImportsTheUsersAndDevicesOfEachDueRuleAndUpdatesKnownOnes()
        {
            Reseed();
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            try
            {
                SetRule(session, 55, ConfigurationItem.DtsFields.Enabled, false);
                // Only rule 54 runs, so no user of the south domain is imported.
                Assert.True(new AzureImporter(session).SyncAll());

                DeclaredDtsField[] fields = { UserAccount.DtsFields.First_Name, UserAccount.DtsFields.Last_Name, UserAccount.DtsFields.UserName,
                    UserAccount.DtsFields.Phone_1, UserAccount.DtsFields.Department, UserAccount.DtsFields.JobTitle, UserAccount.DtsFields.Location,
                    UserAccount.DtsFields.EmployeeID, UserAccount.DtsFields.Groups };
                // The mapped fields, in order: first and last name, user name (the email), phone,
                // department, job title, location, employee ID and groups.
                Assert.Equal("Nora|Quinn|nora@north.example|555-0201|Mathematics|Teacher|North School|E-201|Staff", Values(User(session, "nora@north.example"), fields));
                // A user with only names and an email leaves the other mapped fields empty, apart
                // from the group.
                Assert.Equal("Pia|Stone|pia@north.example||||||Students", Values(User(session, "pia@north.example"), fields));
                Assert.Null(User(session, "quinn@south.example"));
                // The Intune devices (the laptop given to its user); the Entra ID devices of the same
                // machines update them (name, category, the type it stands for); the iPad is not in
                // Entra ID.
                DeclaredDtsField[] assetFields = { MqCenCore.Asset.DtsFields.Name, MqCenCore.Asset.DtsFields.AssetType,
                    MqCenCore.Asset.DtsFields.Allocated_To_Person, MqCenCore.Asset.DtsFields.OSName, MqCenCore.Asset.DtsFields.Assignee_Category };
                // The allocated person is the imported user's record ID, which links the device to
                // its user.
                Assert.Equal("NB-3001|Desktop|" + User(session, "nora@north.example").ID + "|Windows|Laptop", Values(Asset(session, "SL5-0004001", true), assetFields));
                // For this device only the name and type are compared.
                Assert.Equal("NB-3002|iPad", Values(Asset(session, "PF-4X1002", true), assetFields.Take(2).ToArray()));
                Assert.Equal("MD-4003|iPad||iOS|", Values(Asset(session, "DMPX40034003", true), assetFields));

                // Later: the rule is due again and Nora has a new phone.
                Reseed(data => data["tenants"][0]["users"][0]["businessPhones"] = new JArray("555-0299"));
                // LastRun is cleared so that rule 54 counts as due again for the second SyncAll.
                SetRule(session, 54, ConfigurationItem.DtsFields.LastRun, null);
                Assert.True(new AzureImporter(session).SyncAll());
                Assert.Equal("555-0299", User(session, "nora@north.example").GetFieldValueS(UserAccount.DtsFields.Phone_1));
                // The new phone went onto the existing record: the email still matches exactly one
                // user.
                Assert.Equal(1, session.Projects.GetUsersProject().Records.GetCount(Where(UserAccount.DtsFields.Email_1, "nora@north.example")));
            }
            finally
            {
                session.CloseSession();
            }
        }

        /// <summary>
        /// This builds an equality condition on the field itself; the Excel tests' Where passes the
        /// field's name instead.
        /// </summary>
        private static SQLStatementBuilder Where(DeclaredDtsField field, object value)
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(field, value);
            return sql;
        }

        [Fact]
        public void ATenantWithoutIntuneRightsIsLoggedAndTheRunGoesOn()
        {
            Reseed();
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            try
            {
                // Only rule 55 runs. SyncAll returns false because its tenant may not read
                // devices, yet that tenant's users and other assets are still imported.
                SetRule(session, 54, ConfigurationItem.DtsFields.Enabled, false);
                // The log size is taken just before the run, so only this run's entries are
                // searched.
                int since = LogSize();
                Assert.False(new AzureImporter(session).SyncAll());
                Assert.True(LoggedSince(since, "Not Enough Permissions For intune."));
                Assert.NotNull(User(session, "quinn@south.example"));
                Assert.NotNull(Asset(session, "SA-5001"));

                // A tenant without Entra ID devices finishes their import all the same.
                Reseed(data => data["tenants"][1]["devices"] = new JArray());
                // Rule 55 ran above, so its LastRun is cleared to make it due again.
                SetRule(session, 55, ConfigurationItem.DtsFields.LastRun, null);
                since = LogSize();
                // The result is not checked here; only the log entry is.
                new AzureImporter(session).SyncAll();
                Assert.True(LoggedSince(since, "Finished importing Devices Azure"));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void AWrongSecretIsLoggedAndReported()
        {
            Reseed();
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            try
            {
                SetRule(session, 55, ConfigurationItem.DtsFields.Enabled, false);
                // Only rule 54 runs, with a secret the token service rejects, so no user is
                // imported and SyncAll returns false.
                SetRule(session, 54, ConfigurationItem.DtsFields.SecretKey, "not-the-secret");
                // The failed requests are logged with their details.
                MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.DetailedInfo;
                int since = LogSize();
                Assert.False(new AzureImporter(session).SyncAll());
                // The service's rejection text reaches the log at the raised level.
                Assert.True(LoggedSince(since, "AADSTS7000215"));
                Assert.Null(User(session, "nora@north.example"));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void PagesAreFollowedAndExtensionAttributesGoToTheNotes()
        {
            // Pages of two; Staff gains Pia and the tenant a third Entra ID device.
            Reseed(data =>
            {
                // Lists are served two items per page. The three group members and three devices
                // therefore span two pages, and the import has to request the second page to see
                // the third of each.
                data["pageSize"] = 2;
                JObject north = (JObject)data["tenants"][0];
                ((JArray)north["groups"][0]["members"]).Add(north["users"][2]["id"]);
                // The clone copies every property of the first device, and only its two IDs and
                // display name are changed, so the copy carries whatever else the first device
                // had.
                JToken device = north["devices"][0].DeepClone();
                device["id"] = "d3000000-0000-4000-8000-000000003003";
                device["deviceId"] = "e3000000-0000-4000-8000-000000003003";
                device["displayName"] = "NB-3003";
                ((JArray)north["devices"]).Add(device);
            });
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            try
            {
                SetRule(session, 55, ConfigurationItem.DtsFields.Enabled, false);
                Assert.True(new AzureImporter(session).SyncAll());
                // Group names are joined with ';'; this user gained Staff only through the added
                // membership.
                Assert.Equal("Staff;Students", User(session, "pia@north.example").GetFieldValueS(UserAccount.DtsFields.Groups));
                Assert.NotNull(Asset(session, "DMPX40034003", true));
                Assert.NotNull(Asset(session, "NB-3001"));
                // The notes begin with the extension attribute's text, followed by the device's
                // physical-ID parsing text on the next line.
                Assert.StartsWith("Cart B\nParsing PhysicalIds", Asset(session, "NB-3003").GetFieldValueS(MqCenCore.Asset.DtsFields.Notes));
                // The assignee category and asset type are read as one '|' string.
                Assert.Equal("Laptop|Desktop", Asset(session, "NB-3003").GetFieldValueS(MqCenCore.Asset.DtsFields.Assignee_Category)
                    + "|" + Asset(session, "NB-3003").GetFieldValueS(MqCenCore.Asset.DtsFields.AssetType));

                // Each non-null value replaces the last; a value that is not an object of texts adds nothing.
                var asset = new AssetBase(session.Projects.Get(VNProject.ProjTemplate.Assets));
                // The pair's value is JSON text, which the method parses. Attribute 2 is null, so
                // attribute 3's text is what remains.
                AzureImporter.ParseExtensionAttributes(asset, new System.Collections.Generic.KeyValuePair<string, object>("extensionAttributes",
                    "{\"extensionAttribute1\": \"Cart B\", \"extensionAttribute2\": null, \"extensionAttribute3\": \"Room 12\"}"));
                Assert.Equal("Room 12", asset.Notes);
                AzureImporter.ParseExtensionAttributes(asset, new System.Collections.Generic.KeyValuePair<string, object>("extensionAttributes", "[1, 2]"));
                Assert.Equal("Room 12", asset.Notes);
            }
            finally
            {
                session.CloseSession();
            }
        }
    }
}
