/*
 * Integration tests for the Google asset and user imports, the OU push-back, organization lookup,
 * device counting, the sync health check, user suspension, OU lookups, paging and retries, run
 * against a Directory API server whose base address comes from CENSUS_GOOGLE_URL. Most tests
 * reseed that server from db/google.json, log on as admin to load import rule 52 (or 53), and
 * build a DirectoryService authorized with a refresh token for the rule's client. They then run an
 * importer or connector and compare "|"-joined field values of the resulting records. The
 * constructor lowers the global log level, and Dispose deletes what the syncs created or tied, so
 * each test leaves the installation as it found it.
 */
using CyneZo;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Services;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using RecordImporter;
using System;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Census.Tests.RecordImporterTests
{
    /// <summary>
    /// The Google imports of the sample installation (rule 52: tenant C01north, OU /Schools, the
    /// OU /Students and the groups Teachers and Volunteers mapped; rule 53: tenant C02south)
    /// against the Google stand-in (scripts/google.sh), whose data each test starts from
    /// db/google.json.
    /// </summary>
    public class GoogleImportTests : IDisposable
    {
        /// <summary>
        /// Captured before the constructor changes it, so that Dispose can put back the
        /// process-wide log level that the constructor and some tests overwrite.
        /// </summary>
        private readonly MqEventLog.EventLogLevel _logLevel = MqEventLog.CurrentLogLevel;

        /// <summary>The imports trace every statement at the installation's level: these tests log warnings only.</summary>
        public GoogleImportTests()
        {
            // The level is static and global, so it holds for every session in the process until
            // Dispose restores it.
            MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.WarningMessage;
        }

        /// <summary>The sample installation as it was: what the syncs added or tied is taken out again.</summary>
        public void Dispose()
        {
            // Each test has already closed its own session in its finally block, so Dispose opens
            // another one; it also needs rule 52 to clear the rule's Organization field.
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            var messages = new System.Collections.Generic.List<string>();
            // Each pair is a project and a WHERE clause that selects what the tests may have
            // created: assets of integration source 52, and users of the north tenant's domain
            // except record 10. It also selects the organization record LoadOrganization creates
            // for rule 53 (external ID C02south) and the local user the paging test adds (external
            // ID 7100).
            foreach (var added in new[] { (session.Projects.Get(VNProject.ProjTemplate.Assets), "[nIntegrationSource]=52"),
                (session.Projects.GetUsersProject(), "([tEmail] LIKE '%@north.example' AND [nID]<>10) OR [tExternalID] IN ('C02south', '7100')") })
            {
                var sql = new SQLStatementBuilder();
                sql.AndToAllWhere(added.Item2);
                // GetIDs resolves the clause to record IDs and Delete removes them. Delete fills
                // messages, but nothing reads it.
                added.Item1.Records.Delete(added.Item1.Records.GetIDs(sql), ref messages);
            }
            // Record 10 is kept by the clause above because it is the existing organization that
            // LoadOrganization ties tenant C01north to. Only the external ID written into it is
            // cleared here.
            session.Projects.GetUsersProject().Records.GetRecord(10).UpdateField(UserAccount.DtsFields.ExternalID.ID, null);
            // Unties rule 52 from its organization, so LoadOrganization starts from none in the
            // next run.
            rule.DtsRecord.UpdateField(ConfigurationItem.DtsFields.Organization.ID, null);
            // Removes the notices that HealthCheckSendsANoticeWhenTheSyncIsStale queues; that test
            // counts rows before and after, so leftovers from earlier runs do not upset it.
            session.Projects.Get(VNProject.ProjTemplate.Actions).DataStore(VNDataStore.DataStoreType.cenDat)
                .ExecuteNonQuery("DELETE FROM [tblMailQueue] WHERE [tSubject]='Google Asset Sync May not be Active'");
            session.CloseSession();
            MqEventLog.CurrentLogLevel = _logLevel;
        }

        /// <summary>
        /// Paths such as "auth", "token" and "_test/seed" are appended by plain concatenation, so
        /// the variable must end with a slash.
        /// </summary>
        private static readonly string StandIn = Environment.GetEnvironmentVariable("CENSUS_GOOGLE_URL");

        /// <summary>
        /// WebClient throws a WebException on a non-success status, so a failed seed or fault
        /// injection fails the calling test at once.
        /// </summary>
        private static string Post(string path, string body)
        {
            using (var client = new WebClient())
            {
                return client.UploadString(StandIn + path, body);
            }
        }

        /// <summary>The stand-in holds the sample data again, changed as given.</summary>
        private static void Reseed(Action<JObject> change = null)
        {
            // The JSON is read fresh on every call, three directories up from the test assembly's
            // folder, so edits made by one test's change callback never carry over to another
            // test.
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(GoogleImportTests).Assembly.Location), "../../../db/google.json")));
            // The callback edits the parsed tree in place before it is sent; with no callback the
            // sample data goes unchanged.
            change?.Invoke(data);
            // The server's data is replaced as a whole, which undoes moves, renames and
            // suspensions that earlier tests made through the API.
            Post("_test/seed", data.ToString());
        }

        /// <summary>A list of the North District tenant in the sample data (devices, users, groups).</summary>
        private static JArray North(JObject data, string list)
        {
            // The first customer of the sample data is the C01north tenant that rule 52 lists. The
            // casts throw if the list is missing or is not an array.
            return (JArray)data["customers"][0][list];
        }

        private static JToken SampleDevice(JObject data, string serial)
        {
            // Single throws unless exactly one device has the serial, so clones must get a new
            // serial before they are added, as the paging test does.
            return North(data, "devices").Single(d => (string)d["serialNumber"] == serial);
        }

        /// <summary>
        /// The directory service as the web app opens it for an integration: a stored refresh
        /// token of the rule's client, exchanged at the stand-in's token endpoint.
        /// </summary>
        private static DirectoryService Directory(ImportRule rule)
        {
            // Both endpoints point at the test server. Only the token endpoint is reached, because
            // the credential below starts from a refresh token and never runs the authorization
            // step.
            var flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(StandIn + "auth", StandIn + "token")
            {
                ClientSecrets = new ClientSecrets { ClientId = rule.ClientID, ClientSecret = rule.SecretKey }
            });
            // No access token is given, so the first API call exchanges the refresh token at the
            // token endpoint using the rule's ClientID and SecretKey.
            var credential = new UserCredential(flow, "admin", new TokenResponse { RefreshToken = "sample-google-refresh-token" });
            return new DirectoryService(new BaseClientService.Initializer { HttpClientInitializer = credential, ApplicationName = "BRAVOVIO" });
        }

        /// <summary>
        /// Uses the admin log-on of the session tests and loads rule 52 unless another ID is given.
        /// The caller owns the returned session and must close it.
        /// </summary>
        private static MqCensusSessionCore LogOn(out ImportRule rule, int ruleID = 52)
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            rule = ImportRuleCollection.Get(ruleID, session);
            return session;
        }

        private static DtsRecord Asset(MqCensusSessionCore session, string serial)
        {
            // Looks the asset up by serial number and gives null when there is none, which the
            // tests check with Assert.Null.
            return session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(MqCenCore.Asset.DtsFields.SerialNumber, serial);
        }

        private static string Values(DtsRecord record, params DeclaredDtsField[] fields)
        {
            // Joins each field's string value with "|", so an empty field leaves two separators
            // side by side. For example, Name, ExternalID and OU of CB-1002 give
            // "CB-1002|dev-1002|/Schools/North High/Lab".
            return string.Join("|", fields.Select(f => record.GetFieldValueS(f)));
        }

        /// <summary>Runs the action while the local time is daytime (8-20 h) or not, as the device sync's OU scan depends on it.</summary>
        private static void AtLocalTime(bool daytime, Action action)
        {
            // The current UTC hour is the base from which a whole-hour time zone offset is chosen.
            int hour = DateTime.UtcNow.Hour;
            // Tries offsets from -12 to 14 and takes the first one that puts the local hour
            // between 10 and 18 for daytime, or from 0 to 6 or 22 to 23 for night. Either range
            // keeps two hours clear of the 8–20 window, so a run that crosses an hour stays on the
            // same side. At UTC hour 3, daytime gives -12 (local 15) and night gives -5 (local
            // 22).
            int offset = Enumerable.Range(-12, 27).First(o => { int h = (hour + o + 24) % 24; return daytime ? h > 9 && h < 19 : h < 7 || h > 21; });
            string tz = Environment.GetEnvironmentVariable("TZ");
            // Etc/GMT zone names invert the sign, so offset 5 becomes "Etc/GMT-5" and offset -12
            // becomes "Etc/GMT+12".
            Environment.SetEnvironmentVariable("TZ", "Etc/GMT" + (offset > 0 ? "-" : "+") + Math.Abs(offset));
            // TimeZoneInfo caches the local zone, so the cache is cleared for .NET to read TZ
            // again before the action converts any times.
            TimeZoneInfo.ClearCachedData();
            try
            {
                action();
            }
            finally
            {
                // Runs even when the action throws. Setting a null value removes TZ again if it
                // was unset before.
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        private static DtsRecord User(MqCensusSessionCore session, string email)
        {
            return session.Projects.GetUsersProject().Records.GetRecord(UserAccount.DtsFields.Email_1, email);
        }

        private static void SetRuleField(ImportRule rule, DeclaredDtsField field, object value)
        {
            // Starts from the record's current values, changes one field and saves, so the same
            // rule object the importers are given sees the new value.
            FieldValueCollection values = rule.DtsRecord.FieldValuesToSave();
            values.Add(field, value);
            rule.DtsRecord.Update(values);
        }

        private static ChromeOsDevice Device(DirectoryService directory, string serial)
        {
            // Lists the tenant's devices filtered by serial; Single throws unless the server
            // returns exactly one device.
            var request = directory.Chromeosdevices.List("C01north");
            request.Query = "id:" + serial;
            return request.Execute().Chromeosdevices.Single();
        }

        /// <summary>What the web app hands the push-back: it moves a Google device to the asset's OU.</summary>
        private class DeviceMover : IExternalEntityActionExecuter
        {
            /// <summary>
            /// The same authorized service the test uses, so a move shows up in later reads through
            /// Device.
            /// </summary>
            private readonly DirectoryService _directory;

            public DeviceMover(DirectoryService directory)
            {
                _directory = directory;
            }

            /// <summary>
            /// Moves the Google device whose ID is the asset's ExternalID into newOU within the
            /// rule's tenant, and reports success when the response body is empty.
            /// </summary>
            public bool UpdateOU(DtsRecord assetInVZ, string newOU, ImportRule importRule)
            {
                var move = new ChromeOsMoveDevicesToOu { DeviceIds = new[] { assetInVZ.GetFieldValueS(MqCenCore.Asset.DtsFields.ExternalID) } };
                return string.IsNullOrEmpty(_directory.Chromeosdevices.MoveDevicesToOu(move, importRule.TenantID, newOU).Execute());
            }
        }


        /// <summary>
        /// The order matters: the tests compare prefixes of this array through Take(n), and the
        /// expected strings follow the same order.
        /// </summary>
        private static readonly DeclaredDtsField[] AssetFields = { MqCenCore.Asset.DtsFields.Name, MqCenCore.Asset.DtsFields.ExternalID,
            MqCenCore.Asset.DtsFields.Organizational_Unit, MqCenCore.Asset.DtsFields.Allocated_To_Person, MqCenCore.Asset.DtsFields.Location,
            MqCenCore.Asset.DtsFields.IP_Address, MqCenCore.Asset.DtsFields.Status, MqCenCore.Asset.DtsFields.IntegrationSource };

        [Fact]
        public void ChromebookSyncByOUSubtreeCreatesAndUpdatesAssets()
        {
            Reseed();
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                // The auto-update expiration (ms since 1970: 1 June 2031 0:00 UTC) is kept in local time.
                DateTime expiration = default(DateTime);
                // The import runs in local daytime, and the expected expiration is computed inside
                // the same block so that ToLocalTime uses the zone the importer saw.
                AtLocalTime(true, () =>
                {
                    new GoogleAssetImporter(Directory(rule), session, rule).Import(new ImportProcessParameters());
                    expiration = new DateTime(2031, 6, 1, 0, 0, 0, DateTimeKind.Utc).ToLocalTime();
                });
                // The last field is the integration source, which equals the rule ID 52 that
                // Dispose deletes by.
                Assert.Equal("CB-1001|dev-1001|/Schools/North High|3|North School|192.0.2.11|In Use|52", Values(Asset(session, "CB-1001"), AssetFields));
                Assert.Equal("CB-1002|dev-1002|/Schools/North High/Lab", Values(Asset(session, "CB-1002"), AssetFields.Take(3).ToArray()));
                Assert.Equal(expiration, Asset(session, "CB-1001").GetFieldValueD(MqCenCore.Asset.DtsFields.AutoUpdatesExpirationDate));
                // Sample device CB-1004 must not produce an asset.
                Assert.Null(Asset(session, "CB-1004"));

                // Synced since: moved to the lab, on another network and used today.
                Reseed(data =>
                {
                    // The edits model changes on the Google side since the first import: a new OU,
                    // a later lastSync and a new network address.
                    JToken device = SampleDevice(data, "CB-1001");
                    device["orgUnitPath"] = "/Schools/North High/Lab";
                    device["lastSync"] = "2099-01-01T08:00:00.000Z";
                    device["lastKnownNetwork"][0]["ipAddress"] = "192.0.2.99";
                });
                // The second import updates the existing asset rather than adding one. The person
                // and location stay the same while the OU and IP address take the new values.
                AtLocalTime(true, () => new GoogleAssetImporter(Directory(rule), session, rule).Import(new ImportProcessParameters()));
                Assert.Equal("CB-1001|dev-1001|/Schools/North High/Lab|3|North School|192.0.2.99", Values(Asset(session, "CB-1001"), AssetFields.Take(6).ToArray()));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void ChromebookSyncByEachDescendantOU()
        {
            // Moves CB-1002 out of the North High subtree into a sibling OU under /Schools.
            Reseed(data => SampleDevice(data, "CB-1002")["orgUnitPath"] = "/Schools/South Middle");
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                // Runs at local night with ImportFromTS at its minimum. The test expects devices
                // in another descendant OU and in /Schools itself to be imported.
                AtLocalTime(false, () => new GoogleAssetImporter(Directory(rule), session, rule).Import(new ImportProcessParameters { ImportFromTS = DateTime.MinValue }));
                Assert.Equal("CB-1002|dev-1002|/Schools/South Middle", Values(Asset(session, "CB-1002"), AssetFields.Take(3).ToArray()));
                Assert.Equal("CB-1005|dev-1005|/Schools", Values(Asset(session, "CB-1005"), AssetFields.Take(3).ToArray()));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void OUPushBackMovesTheGoogleDevicesWhoseAssetIsElsewhere()
        {
            Reseed();
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                DirectoryService directory = Directory(rule);
                // A full import creates the assets first; then CB-1002's asset alone is given an
                // OU that differs from its Google device.
                new GoogleAssetImporter(directory, session, rule).Import(new ImportProcessParameters { ImportFromTS = DateTime.MinValue });
                FieldValueCollection values = Asset(session, "CB-1002").FieldValuesToSave();
                values.Add(MqCenCore.Asset.DtsFields.Organizational_Unit, "/Schools/South Middle");
                Asset(session, "CB-1002").Update(values);

                // Only the device whose asset OU differs is moved; CB-1001 keeps its Google OU.
                new GoogleAssetImporter(directory, session, rule).UpdateDevicesInGoogle(new DeviceMover(directory));
                Assert.Equal("/Schools/South Middle", Device(directory, "CB-1002").OrgUnitPath);
                Assert.Equal("/Schools/North High", Device(directory, "CB-1001").OrgUnitPath);
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void UserSyncImportsTheUsersOfTheMappedOUsAndGroups()
        {
            Reseed();
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                // Imports the users of the OUs and groups that rule 52 maps.
                new GoogleUserImporter(Directory(rule), session, rule).Sync(new ImportProcessParameters());

                DeclaredDtsField[] fields = { UserAccount.DtsFields.First_Name, UserAccount.DtsFields.Last_Name, UserAccount.DtsFields.ExternalID,
                    UserAccount.DtsFields.UserName, UserAccount.DtsFields.Organizational_Unit, UserAccount.DtsFields.Groups };
                // Users from mapped OUs are expected with Groups set to "Students", while users
                // from mapped groups get the group name followed by ";".
                Assert.Equal("Carl|Cole|102|carl@north.example|/Students/Grade 9|Students", Values(User(session, "carl@north.example"), fields));
                Assert.Equal("Dina|Dorn|103|dina@north.example|/Students|Students", Values(User(session, "dina@north.example"), fields));
                Assert.Equal("Ann|Archer|101|ann@north.example|/Staff|Teachers;", Values(User(session, "ann@north.example"), fields));
                Assert.Equal("Mathematics|Teacher|555-0101|E-101", Values(User(session, "ann@north.example"), UserAccount.DtsFields.Department,
                    UserAccount.DtsFields.JobTitle, UserAccount.DtsFields.Phone_1, UserAccount.DtsFields.EmployeeID));
                // Hana is a member of Teachers through Aides and Volunteers.
                Assert.Equal("Hana|Hill|106|hana@north.example|/Schools/North High|Volunteers;", Values(User(session, "hana@north.example"), fields));
                // Two sample users are expected to stay absent after the sync.
                Assert.Null(User(session, "gus@north.example"));
                Assert.Null(User(session, "erin@north.example"));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void SyncOneUserUpdatesThatUserFromGoogle()
        {
            Reseed();
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                DirectoryService directory = Directory(rule);
                // Changes a given name on the server first, so the single-user sync has a change
                // to bring in.
                directory.Users.Update(new Google.Apis.Admin.Directory.directory_v1.Data.User { Name = new UserName { GivenName = "Dinah", FamilyName = "Dorn" } },
                    "dina@north.example").Execute();
                // The user rule is given a Google converter that uses the same directory service.
                var userRule = new UserImportRule(session, rule) { CustomConverter = new GoogleUserDataConverter(session, rule, directory) };
                var parameters = new ImportProcessParameters();
                new GoogleUserImporter(directory, session, rule).SyncOneUser(userRule, "dina@north.example", new ProgressOfItemsProcessed(), parameters);

                Assert.Equal("Dinah|103", Values(User(session, "dina@north.example"), UserAccount.DtsFields.First_Name, UserAccount.DtsFields.ExternalID));
                // After the single-user sync, ImportItemOnly on the parameters is the empty
                // string.
                Assert.Equal("", parameters.ImportItemOnly);
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void LoadOrganizationTiesTheTenantToAnExistingOrANewOrganization()
        {
            Reseed();
            MqCensusSessionCore session = LogOn(out ImportRule north);
            ImportRule south = ImportRuleCollection.Get(53, session);
            try
            {
                // Tenant C01north matches the existing record 10, and the lookup by external ID
                // then finds it, so LoadOrganization wrote the tenant ID into that record.
                new GoogleConnector(north, Directory(north)).LoadOrganization();
                Assert.Equal(10, north.Organization.ID);
                Assert.Equal(10, session.Organizations.FindWithExternalID("C01north").ID);

                // No record matches C02south, so a new record with category Organization is
                // created from the tenant's data. Dispose later deletes it by external ID.
                new GoogleConnector(south, Directory(south)).LoadOrganization();
                DeclaredDtsField[] fields = { UserAccount.DtsFields.Full_Name, UserAccount.DtsFields.Email_1, UserAccount.DtsFields.ExternalID, UserAccount.DtsFields.Category };
                Assert.Equal("South Academy|info@south.example|C02south|Organization", Values(south.Organization.DtsRec, fields));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void CountDevicesLogsTheDevicesOfEachOU()
        {
            Reseed();
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                // Information level lets CountDevices write its per-OU counts into the rule's Log
                // field; Dispose restores the level.
                MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.Information;
                new GoogleConnector(rule, Directory(rule)).CountDevices();
                Assert.Contains("The number of devices in Org Unit :/Schools is: 4", rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Log));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void HealthCheckSendsANoticeWhenTheSyncIsStale()
        {
            // Needs no reseed, because the health check reads only the rule and the mail queue.
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            VNDataStore actions = session.Projects.Get(VNProject.ProjTemplate.Actions).DataStore(VNDataStore.DataStoreType.cenDat);
            string notices = "SELECT COUNT(*) FROM [tblMailQueue] WHERE [tSubject]='Google Asset Sync May not be Active' AND [tRecipients]='admin@census.example'";
            try
            {
                // A LastRun ten days back makes the asset sync count as stale.
                SetRuleField(rule, ConfigurationItem.DtsFields.LastRun, DateTime.Now.AddDays(-10));
                int before = MqCenUtils.IfNullL(actions.ExecuteScalar(notices));
                GoogleConnector.CheckAssetSyncIsHealthy(session);
                // Comparing against the count taken before means notices left by earlier runs do
                // not matter, as long as exactly one new notice is queued.
                Assert.Equal(before + 1, MqCenUtils.IfNullL(actions.ExecuteScalar(notices)));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void SuspendUserSuspendsTheGoogleUserOfAnAccount()
        {
            Reseed();
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                DirectoryService directory = Directory(rule);
                var connector = new GoogleConnector(rule, directory);
                // Gives local user 3 the ID of a Google user, so the suspension can find that
                // user; user 1 has no match and gives false.
                session.Projects.GetUsersProject().Records.GetRecord(3).UpdateField(UserAccount.DtsFields.ExternalID.ID, "105");
                Assert.True(connector.SuspendUser(new UserAccount(session, 3)));
                Assert.False(connector.SuspendUser(new UserAccount(session, 1)));

                var request = directory.Users.List();
                request.Customer = "C01north";
                request.Query = "isSuspended=true";
                // Exactly one Google user is suspended afterwards, so the failed call for user 1
                // suspended nobody.
                Assert.Equal("gus@north.example", request.Execute().UsersValue.Single().PrimaryEmail);
            }
            finally
            {
                session.Projects.GetUsersProject().Records.GetRecord(3).UpdateField(UserAccount.DtsFields.ExternalID.ID, null);
                session.CloseSession();
            }
        }

        [Fact]
        public void OULookupsGiveTheSubtreeAndTheID()
        {
            Reseed();
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                var connector = new GoogleConnector(rule, Directory(rule));
                // A path with a trailing slash gives its descendant OUs, and an unknown path gives
                // null rather than an empty list.
                Assert.Equal("/Schools/North High|/Schools/North High/Lab|/Schools/South Middle", string.Join("|", connector.GetAllOUChildren("/Schools/")));
                // The OU ID comes back with the "id:" prefix.
                Assert.Equal("id:03ph8a2z2", connector.GetOUID("/Schools/North High"));
                Assert.Null(connector.GetAllOUChildren("/Nowhere"));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void PagesAreFollowedToTheEndAndThePushBackStopsAtTheRuleMaximum()
        {
            // 120 more Chromebooks in /Schools/South Middle, 101 more students (Pupil0-99 and Zed,
            // the last by name) and a group of 210 members that nests Teachers.
            Reseed(data =>
            {
                // Clones the second sample user 101 times with IDs "70" to "7100". The clone with
                // i = 100 gets ID 7100, email pupil100 and the given name Zed.
                for (int i = 0; i < 101; i++)
                {
                    JToken user = North(data, "users")[1].DeepClone();
                    user["id"] = "7" + i;
                    user["primaryEmail"] = "pupil" + i + "@north.example";
                    user["name"]["givenName"] = i < 100 ? "Pupil" + i : "Zed";
                    North(data, "users").Add(user);
                }
                for (int i = 0; i < 120; i++)
                {
                    // Clones device CB-1003, which is in /Schools/South Middle, into serials
                    // CB-2000 to CB-2119.
                    JToken device = SampleDevice(data, "CB-1003").DeepClone();
                    device["deviceId"] = "dev-" + (2000 + i);
                    device["serialNumber"] = "CB-" + (2000 + i);
                    North(data, "devices").Add(device);
                }
                // The new group nests the Teachers group ahead of its 210 user members.
                var members = new JArray(new JObject { ["id"] = "g-teachers", ["type"] = "GROUP" });
                for (int i = 0; i < 210; i++)
                {
                    members.Add(new JObject { ["id"] = "9" + i, ["email"] = "user" + i + "@north.example", ["type"] = "USER" });
                }
                North(data, "groups").Add(new JObject { ["id"] = "g-all", ["name"] = "Everyone", ["email"] = "all@north.example", ["members"] = members });
            });
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                DirectoryService directory = Directory(rule);
                new GoogleAssetImporter(directory, session, rule).Import(new ImportProcessParameters { ImportFromTS = DateTime.MinValue });
                // The last clone exists, so the asset import followed the device pages to the end.
                Assert.NotNull(Asset(session, "CB-2119"));
                // The users query 49 lets only the people it lists be synced: Zed, on the second page.
                VNProject users = session.Projects.GetUsersProject();
                // Creates a local user carrying external ID 7100; Dispose deletes it by that ID.
                FieldValueCollection zed = users.FieldValuesToSave();
                zed.Add(UserAccount.DtsFields.ExternalID, "7100");
                users.Records.Create(zed);
                VNDataStore queries = users.DataStore(VNDataStore.DataStoreType.cenDef);
                // Custom query 49 selects only that user; the test expects the sync to import only
                // the users it lists.
                queries.ExecuteNonQuery("INSERT INTO [tblSystemCustomQueries] ([nID], [tName], [nOwnerID], [tWhere]) VALUES (49, 'Google', 0, '[tExternalID]=''7100''')");
                try
                {
                    new GoogleUserImporter(directory, session, rule).Sync(new ImportProcessParameters());
                }
                finally
                {
                    // Removed even if the sync throws, so query 49 never limits later runs.
                    queries.ExecuteNonQuery("DELETE FROM [tblSystemCustomQueries] WHERE [nID]=49");
                }
                Assert.Equal("Zed|/Students/Grade 9|Students", Values(User(session, "pupil100@north.example"), UserAccount.DtsFields.First_Name,
                    UserAccount.DtsFields.Organizational_Unit, UserAccount.DtsFields.Groups));
                // A clone not listed by the query must not be imported.
                Assert.Null(User(session, "pupil99@north.example"));
                MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.Information;
                new GoogleConnector(rule, directory).CountDevices();
                MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.WarningMessage;
                // 124 is the 4 sample devices under /Schools plus the 120 clones.
                Assert.Contains("The number of devices in Org Unit :/Schools is: 124", rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Log));

                // Sorted by serial, CB-2000 is on the first page of 100 and CB-2119 on the second.
                foreach (string serial in new[] { "CB-2000", "CB-2119" })
                {
                    FieldValueCollection values = Asset(session, serial).FieldValuesToSave();
                    values.Add(MqCenCore.Asset.DtsFields.Organizational_Unit, "/Schools/North High");
                    Asset(session, serial).Update(values);
                }
                // With MaximumItems at 100, the push-back moves CB-2000 from the first page but
                // leaves CB-2119 from the second. The finally block sets it back to 0.
                SetRuleField(rule, ConfigurationItem.DtsFields.MaximumItems, 100);
                new GoogleAssetImporter(directory, session, rule).UpdateDevicesInGoogle(new DeviceMover(directory));
                Assert.Equal("/Schools/North High", Device(directory, "CB-2000").OrgUnitPath);
                Assert.Equal("/Schools/South Middle", Device(directory, "CB-2119").OrgUnitPath);

                // 213 is the 210 direct members plus the 3 users that the nested Teachers group
                // expands to.
                Assert.Equal(213, new GoogleGroup("Everyone", directory, rule).GetAllMemberUsers().Count);
            }
            finally
            {
                SetRuleField(rule, ConfigurationItem.DtsFields.MaximumItems, 0);
                session.CloseSession();
            }
        }

        [Fact]
        public void RateLimitAndServerErrorsAreRetriedOtherErrorsAndUnknownOUsAreNot()
        {
            Reseed();
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                DirectoryService directory = Directory(rule);
                var connector = new GoogleConnector(rule, directory);
                // One request is made first, so the access token is already fetched when the
                // failures are injected.
                Device(directory, "CB-1001");
                Post("_test/fail", "{\"count\": 2, \"status\": 403, \"reason\": \"rateLimitExceeded\", \"message\": \"Rate Limit Exceeded\"}");
                // With 3 as the second argument, two rate-limit failures and then one server error
                // are outlasted and the 4 devices still arrive.
                Assert.Equal(4, GoogleConnector.ExecuteRequest(connector.GetDevicesRequest("/Schools"), 3, 1, rule, "").Chromeosdevices.Count);
                Post("_test/fail", "{\"count\": 1, \"status\": 500, \"reason\": \"backendError\", \"message\": \"Backend Error\"}");
                Assert.Equal(4, GoogleConnector.ExecuteRequest(connector.GetDevicesRequest("/Schools"), 3, 1, rule, "").Chromeosdevices.Count);
                Post("_test/fail", "{\"count\": 3, \"status\": 403, \"reason\": \"rateLimitExceeded\", \"message\": \"Rate Limit Exceeded\"}");
                // Three rate-limit failures in a row exhaust the attempts and give null; a 403
                // with any other reason gives null at once.
                Assert.Null(GoogleConnector.ExecuteRequest(connector.GetDevicesRequest("/Schools"), 3, 1, rule, ""));
                Post("_test/fail", "{\"count\": 1, \"status\": 403, \"reason\": \"forbidden\", \"message\": \"Not Authorized\"}");
                Assert.Null(GoogleConnector.ExecuteRequest(connector.GetDevicesRequest("/Schools"), 3, 1, rule, ""));

                // An OU Google does not know is logged, and the other OUs are still synced.
                SetRuleField(rule, ConfigurationItem.DtsFields.Source_Filter_1, "/Nowhere;/Schools");
                // Renaming CB-1003 means a new asset appears only if /Schools is still synced
                // after /Nowhere fails.
                Reseed(data => SampleDevice(data, "CB-1003")["serialNumber"] = "CB-1103");
                new GoogleAssetImporter(directory, session, rule).Import(new ImportProcessParameters { ImportFromTS = DateTime.MinValue });
                Assert.NotNull(Asset(session, "CB-1103"));
            }
            finally
            {
                SetRuleField(rule, ConfigurationItem.DtsFields.Source_Filter_1, "/Schools");
                session.CloseSession();
            }
        }

        [Fact]
        public void NestedGroupsAreExpandedOnceEach()
        {
            Reseed();
            MqCensusSessionCore session = LogOn(out ImportRule rule);
            try
            {
                // Teachers reaches some users through more than one nested group, yet each address
                // appears only once.
                Assert.Equal("ann@north.example|gus@north.example|hana@north.example",
                    string.Join("|", new GoogleGroup("Teachers", Directory(rule), rule).GetAllMemberUsers()));
            }
            finally
            {
                session.CloseSession();
            }
        }
    }
}
