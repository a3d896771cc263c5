/*
 * Runs the importers behind rules 56, 57 and 58 against a local HTTP service seeded from
 * db/sources.json, then reads the records they made back through an admin session. Each test first
 * reseeds the service, with an optional lambda that edits the parsed JSON before upload, then logs
 * on, runs one importer and compares field values joined with "|". xUnit makes a new instance of
 * the class for every test, so the constructor and Dispose wrap each test. Dispose deletes what
 * the imports added, makes the rules due again, writes back each rule's secret key and restores
 * the global log level. Tests that check logging read the Windows event log from the entry count
 * taken before the run.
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
    /// The JAMF Pro (rule 56), OneRoster (57) and PowerSchool (58) imports of the sample
    /// installation against their stand-in (scripts/sources.sh), whose data each test starts from
    /// db/sources.json.
    /// </summary>
    public class SourcesImportTests : IDisposable
    {
        /// <summary>
        /// The global level in force when this instance was built; the constructor overwrites it,
        /// and the end of Dispose puts it back from here.
        /// </summary>
        private readonly MqEventLog.EventLogLevel _logLevel = MqEventLog.CurrentLogLevel;

        /// <summary>The imports trace every statement at the installation's level: these tests log warnings only.</summary>
        public SourcesImportTests()
        {
            // CurrentLogLevel is a static setting, so this applies to everything logging in the
            // process until Dispose restores it.
            MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.WarningMessage;
        }

        /// <summary>The sample installation as it was: what the imports added is taken out and the rules are due again.</summary>
        public void Dispose()
        {
            // Cleanup logs on anew instead of reusing a test's session, because every test closes
            // its own session in finally and some importer calls close the session they are given.
            MqCensusSessionCore session = LogOn();
            var messages = new System.Collections.Generic.List<string>();
            // Two targets: Assets records whose nIntegrationSource is 56, and Users records above
            // nID 10 whose ExternalID starts with "or-" or that have a PowerSchool external ID;
            // users with nID 10 or less are never deleted.
            foreach (var added in new[] { (session.Projects.Get(VNProject.ProjTemplate.Assets), "[nIntegrationSource]=56"),
                (session.Projects.GetUsersProject(), "[nID]>10 AND ([tExternalID] LIKE 'or-%' OR [tExternalIDPowerSchool] IS NOT NULL)") })
            {
                // A fresh builder for each project, so the first project's condition is not added
                // to the second one's WHERE clause.
                var sql = new SQLStatementBuilder();
                sql.AndToAllWhere(added.Item2);
                // GetIDs turns the condition into record IDs, and Delete removes exactly those
                // records.
                added.Item1.Records.Delete(added.Item1.Records.GetIDs(sql), ref messages);
            }
            // Locations that the imports created are removed directly from tblLocation, reached
            // through the Location field's choice store; rows with nID 1 and 2 are kept.
            session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location).ChoiceValues.ChoicesDataStore
                .ExecuteNonQuery("DELETE FROM [tblLocation] WHERE [nID]>2");
            // The secret array is indexed by id - 56, so rule 56 gets the first entry, 57 the
            // second and 58 the third; this also undoes the wrong key that
            // AWrongSecretIsLoggedAndTheOtherRulesGoOn writes to rule 57.
            foreach (int id in new[] { 56, 57, 58 })
            {
                DtsRecord rule = ImportRuleCollection.Get(id, session).DtsRecord;
                // A null LastRun is what the tests rely on to make a rule due again.
                rule.UpdateField(ConfigurationItem.DtsFields.LastRun.ID, null);
                rule.UpdateField(ConfigurationItem.DtsFields.SecretKey.ID, new[] { "sample-jamf-secret", "sample-oneroster-secret", "sample-powerschool-secret" }[id - 56]);
            }
            session.CloseSession();
            // Restored only after the cleanup session is closed, so the cleanup itself still logs
            // at warning level.
            MqEventLog.CurrentLogLevel = _logLevel;
        }

        private static MqCensusSessionCore LogOn()
        {
            // Every test and the cleanup sign in as the same admin user.
            return MqCenCoreTests.SessionTests.LogOn("admin", "admin");
        }

        /// <summary>The stand-in holds the sample data again, changed as given.</summary>
        private static void Reseed(Action<JObject> change = null)
        {
            // The file is read and parsed on every call, so an edit made by one test's lambda
            // never carries into the next seed; the path climbs three folders above the test
            // assembly's folder.
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(SourcesImportTests).Assembly.Location), "../../../db/sources.json")));
            // The lambda edits the parsed object in place; with no lambda the stored data is sent
            // unchanged.
            change?.Invoke(data);
            using (var client = new WebClient())
            {
                // UploadString posts the whole JSON to /_test/seed; the port comes from
                // CENSUS_SOURCES_PORT and is 8094 when that variable is unset.
                client.UploadString("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("CENSUS_SOURCES_PORT") ?? "8094") + "/_test/seed", data.ToString());
            }
        }

        private static DtsRecord Record(MqCensusSessionCore session, VNProject.ProjTemplate project, DeclaredDtsField field, string value)
        {
            // The record of the project whose field equals the value; the tests assert null on it
            // when a person must not have been imported.
            return session.Projects.Get(project).Records.GetRecord(field, value);
        }

        private static string Values(DtsRecord record, params DeclaredDtsField[] fields)
        {
            // An empty field still takes its place between bars, so "North-Mac-01|Desktop|" means
            // the serial number is empty.
            return string.Join("|", fields.Select(f => record.GetFieldValueS(f)));
        }

        private static int LogSize()
        {
            // 0 when the log does not exist yet, so LoggedSince then scans from the first entry.
            return EventLog.Exists(MqEventLog.EVENT_LOG) ? new EventLog(MqEventLog.EVENT_LOG).Entries.Count : 0;
        }

        /// <summary>Whether an entry written since the log had that many has the text (waiting up to 20 s for runs that go on in the background).</summary>
        private static bool LoggedSince(int since, string text)
        {
            // 40 tries with 500 ms between them make the 20 s limit.
            for (int wait = 0; wait < 40; wait++)
            {
                // The entries are read again on each try, so entries written in the meantime are
                // seen.
                EventLogEntryCollection entries = new EventLog(MqEventLog.EVENT_LOG).Entries;
                // Only indexes from since to Count - 1 are checked; with since 120 and Count 123,
                // entries 120, 121 and 122 are checked.
                if (Enumerable.Range(since, entries.Count - since).Any(i => entries[i].Message.Contains(text)))
                {
                    return true;
                }
                System.Threading.Thread.Sleep(500);
            }
            return false;
        }

        /// <summary>
        /// The order of the six parts of the expected strings: first name, last name, user name,
        /// category, location, groups.
        /// </summary>
        private static readonly DeclaredDtsField[] PersonFields = { UserAccount.DtsFields.First_Name, UserAccount.DtsFields.Last_Name,
            UserAccount.DtsFields.UserName, UserAccount.DtsFields.Category, UserAccount.DtsFields.Location, UserAccount.DtsFields.Groups };

        [Fact]
        public void JAMFSyncImportsComputersAndMobileDevicesOverPagesAndUpdatesKnownOnes()
        {
            // 100 more computers: the last ones come on a second page.
            Reseed(data =>
            {
                var computers = (JArray)data["jamf"]["computers"];
                for (int i = 0; i < 100; i++)
                {
                    // IDs 1000 to 1099 stay clear of the sample's IDs, and each added computer
                    // gets a unique name and serial.
                    computers.Add(new JObject { ["id"] = 1000 + i, ["name"] = "Cart-Mac-" + i, ["serial_number"] = "JC-7" + i, ["model"] = "MacBook Air" });
                }
            });
            MqCensusSessionCore session = LogOn();
            try
            {
                var jamf = new JAMFImporter(session);
                // The rule must be enabled, or SyncAll would prove nothing.
                Assert.True(jamf.IsEnabled);
                jamf.SyncAll();
                DeclaredDtsField[] fields = { MqCenCore.Asset.DtsFields.Name, MqCenCore.Asset.DtsFields.AssetType, MqCenCore.Asset.DtsFields.SerialNumber };
                // The expected string ends in a bar: this computer's serial number is empty.
                Assert.Equal("North-Mac-01|Desktop|", Values(Record(session, VNProject.ProjTemplate.Assets, MqCenCore.Asset.DtsFields.ExternalID, "1"), fields));
                // Cart-Mac-99 is the last computer added, so it exists only if the importer went
                // on past the first page.
                Assert.NotNull(Record(session, VNProject.ProjTemplate.Assets, MqCenCore.Asset.DtsFields.Name, "Cart-Mac-99"));
                // ID 101 is a mobile device, typed iPad, which shows that devices are imported
                // alongside computers.
                Assert.Equal("North iPad 01|iPad|JM-6101", Values(Record(session, VNProject.ProjTemplate.Assets, MqCenCore.Asset.DtsFields.ExternalID, "101"), fields));

                // Renamed in JAMF; the rule is due again.
                Reseed(data => data["jamf"]["computers"][0]["name"] = "Library-Mac-01");
                // Without clearing LastRun the rule would not be due for the second run; a new
                // JAMFImporter is then built for that run.
                ImportRuleCollection.Get(56, session).DtsRecord.UpdateField(ConfigurationItem.DtsFields.LastRun.ID, null);
                new JAMFImporter(session).SyncAll();
                // The lookup is by external ID "1", so the new name shows that the existing record
                // was updated.
                Assert.Equal("Library-Mac-01", Record(session, VNProject.ProjTemplate.Assets, MqCenCore.Asset.DtsFields.ExternalID, "1")
                    .GetFieldValueS(MqCenCore.Asset.DtsFields.Name));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void OneRosterImportsTheSchoolsAndTheirStaffAndStudents()
        {
            Reseed();
            MqCensusSessionCore session = LogOn();
            try
            {
                // The OneRoster rule's users are imported into the given session, which stays open
                // for the checks below.
                new OneRosterConnector().ImportUsers(session);
                // In C# "\\" is a single backslash, so the location's key reads USA \ Riverton \
                // East Academy.
                Assert.NotNull(session.Locations.FirstWithAnyKey("USA \\ Riverton \\ East Academy"));
                // The empty fifth part shows that this staff member has no location; the group
                // comes from the role.
                Assert.Equal("Edith|Lane|elane|Staff Member||Teachers", Values(Record(session, VNProject.ProjTemplate.Users, UserAccount.DtsFields.ExternalID, "or-t-111"), PersonFields));
                Assert.Equal("Zoe|Ward|zward|Student||Students", Values(Record(session, VNProject.ProjTemplate.Users, UserAccount.DtsFields.ExternalID, "or-s-203"), PersonFields));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void PowerSchoolImportsTheDistrictSchoolsStaffAndStudents()
        {
            Reseed();
            MqCensusSessionCore session = LogOn();
            try
            {
                new PowerSchoolConnector().ImportUsers(session);
                // A teacher's location is the bare school name, while the student below gets the
                // full path.
                Assert.Equal("Paula|Grant|pgrant|Teacher|North School|Teachers", Values(Record(session, VNProject.ProjTemplate.Users, UserAccount.DtsFields.ExternalID, "5101"), PersonFields));
                Assert.Equal("Eve|Fox|efox|Student|USA \\ Westfield \\ West Elementary|Students", Values(Record(session, VNProject.ProjTemplate.Users, UserAccount.DtsFields.ExternalID, "30205"), PersonFields));
                // GetFieldValueL reads the organization as a number; the student is placed in
                // organization 10.
                Assert.Equal(10, Record(session, VNProject.ProjTemplate.Users, UserAccount.DtsFields.ExternalID, "30205").GetFieldValueL(UserAccount.DtsFields.Organization));
                // Ben has no e-mail: PowerSchool's people need one.
                Assert.Null(Record(session, VNProject.ProjTemplate.Users, UserAccount.DtsFields.First_Name, "Ben"));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void PowerSchoolLogsTheStudentCountsAndTheExtensionsDryRun()
        {
            Reseed();
            // Taken once, before both runs, so each search starts from the same point and may also
            // match entries from the first run.
            int since = LogSize();
            // Each run closes the session it is given.
            new PowerSchoolConnector().GetStudentsCount(LogOn(), "school_enrollment.enroll_status==A");
            // The expected text uses \r\n line breaks, with a blank line before the district total
            // of 2 + 2 = 4.
            Assert.True(LoggedSince(since, "1) North School = 2\r\n2) West Elementary = 2\r\n\r\nDistrict total = 4"));
            // The dry run's line is looked for only after the level is raised to Information;
            // Dispose puts the earlier level back.
            MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.Information;
            new PowerSchoolConnector().TestPowerSchoolExtensions(LogOn());
            Assert.True(LoggedSince(since, "EXT.u_students_extension.cell_phone (Phone-17) = "));
        }

        [Fact]
        public void AWrongSecretIsLoggedAndTheOtherRulesGoOn()
        {
            Reseed();
            MqCensusSessionCore session = LogOn();
            try
            {
                // Only rule 57 gets the wrong key; Dispose writes the right one back.
                ImportRuleCollection.Get(57, session).DtsRecord.UpdateField(ConfigurationItem.DtsFields.SecretKey.ID, "not-the-secret");
                int since = LogSize();
                new OneRosterConnector().ImportUsers(session);
                // The failure is logged with the method name
                // OneRosterConnector.GetAuthenticationToken.
                Assert.True(LoggedSince(since, "OneRosterConnector.GetAuthenticationToken"));
                Assert.Null(Record(session, VNProject.ProjTemplate.Users, UserAccount.DtsFields.ExternalID, "or-t-111"));
                // The same session is used after the failed import, so that failure did not close
                // or spoil the session.
                new PowerSchoolConnector().ImportUsers(session);
                Assert.NotNull(Record(session, VNProject.ProjTemplate.Users, UserAccount.DtsFields.ExternalID, "5101"));
            }
            finally
            {
                session.CloseSession();
            }
        }

        [Fact]
        public void StaffTypesMapToTheirKindAndPagingEndsOnAnEmptyPage()
        {
            // 100 more students at North School: two pages, then an empty one.
            Reseed(data =>
            {
                var students = (JArray)data["powerschool"]["students"];
                // Each new student is a deep copy of the first, so its school and other fields
                // stay those of a student at North School.
                JToken first = students[0];
                for (int i = 0; i < 100; i++)
                {
                    JToken student = first.DeepClone();
                    student["id"] = 5000 + i;
                    // local_id runs from "40" to "499"; the check below finds "499" as the
                    // external ID.
                    student["local_id"] = "4" + i;
                    student["name"]["first_name"] = "Pupil" + i;
                    student["contact_info"]["email"] = "pupil" + i + "@students.north.example";
                    students.Add(student);
                }
            });
            MqCensusSessionCore session = LogOn();
            try
            {
                new PowerSchoolConnector().ImportUsers(session);
                // "499" belongs to the last clone, so it exists only if paging went on to the
                // later pages and stopped cleanly on the empty one.
                Assert.NotNull(Record(session, VNProject.ProjTemplate.Users, UserAccount.DtsFields.ExternalID, "499"));
                // Type 1 is a teacher; 2 (staff), 3 (lunch staff) and 4 (substitute) are staff members.
                Assert.Equal("Teacher|Staff Member|Staff Member|Teacher|Staff Member", string.Join("|", new[] { "5101", "5102", "5103", "5104", "5105" }
                    .Select(id => Record(session, VNProject.ProjTemplate.Users, UserAccount.DtsFields.ExternalID, id).GetFieldValueS(UserAccount.DtsFields.Category))));
            }
            finally
            {
                session.CloseSession();
            }
        }
    }
}
