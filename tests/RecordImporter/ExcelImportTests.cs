/*
 * Runs the spreadsheet and CSV imports of the sample installation and checks the records they
 * leave. People and assets are matched on a unique column and then updated or created; lookups are
 * resolved or added; a rule's maximum and resume marker split a run. Test files go into the rule's
 * attachment folder, which RuleFolder empties first. The created records are deleted afterwards so
 * the sample data stays the same. Two tests cover the object converters: one writes XML that an
 * asset import consumes, the other turns objects into DataTables of text cells.
 */
using CyneZo;
using Microsoft.Win32;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace Census.Tests.RecordImporterTests
{
    /// <summary>
    /// The Excel imports of the sample installation: rule 50 (people, unique column Login) and
    /// rule 51 (assets, unique column Serial Number), fed with the files in tests/data and files the
    /// tests write into the rules' import folders.
    /// </summary>
    public class ExcelImportTests
    {
        private static string Data(string name)
        {
            // tests/data is found two levels above the test assembly's folder.
            return Path.Combine(Path.GetDirectoryName(typeof(ExcelImportTests).Assembly.Location), "../../data", name);
        }

        /// <summary>The rule's import folder (its ImportFiles attachments), emptied.</summary>
        private static string RuleFolder(ImportRule rule)
        {
            // The folder is the attachment base path of the ImportFiles field for the rule's
            // record ID, which is where the importer reads its files.
            string folder = new VNAttachment(rule.DtsRecord.Project) { ID = rule.ID }.BasePath(ConfigurationItem.DtsFields.ImportFiles.GID);
            if (Directory.Exists(folder))
            {
                // Deleting and recreating the folder drops files left from before, so only the
                // files this test writes are imported.
                Directory.Delete(folder, true);
            }
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static void SetRuleField(ImportRule rule, DeclaredDtsField field, object value)
        {
            // FieldValuesToSave starts the set of values that Update writes to the rule's record;
            // one field is added to it and saved.
            FieldValueCollection values = rule.DtsRecord.FieldValuesToSave();
            values.Add(field, value);
            rule.DtsRecord.Update(values);
        }

        private static DtsRecord Person(MqCensusSessionCore session, string login)
        {
            // People are found by user name, which is the Login column the rule matches on.
            return session.Projects.GetUsersProject().Records.GetRecord(UserAccount.DtsFields.UserName, login);
        }

        private static DtsRecord AssetWithSerial(MqCensusSessionCore session, string serial)
        {
            return session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(Asset.DtsFields.SerialNumber, serial);
        }

        private static string Values(DtsRecord record, params DeclaredDtsField[] fields)
        {
            return string.Join("|", fields.Select(f => record.GetFieldValueS(f)));
        }

        [Fact]
        public void ExcelPeopleImportCreatesAndUpdatesPeopleFromXlsxXlsAndCsv()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            // An ImportRule built from the session and an ID reads rule 50's stored record. It is
            // used first for its folder and later for its counters.
            var rule = new ImportRule(session) { ID = 50 };
            VNProject users = session.Projects.GetUsersProject();
            try
            {
                string folder = RuleFolder(rule);
                // The first run creates this person from the CSV; the second run then updates the
                // same record from the .xlsx.
                File.WriteAllText(Path.Combine(folder, "users.csv"), "Login,Name,Email,School,Organization,Department,Job,Category\n"
                    + "carol,Carol King,carol@census.example,East School,,Mathematics,,Faculty\n");
                // A sheet without the mapped School column is read all the same.
                File.WriteAllText(Path.Combine(folder, "erin.csv"), "Login,Name,Email,Category\nerin,Erin Moss,erin@census.example,Staff\n");
                new ExcelImporter(session).ImportUsers("");
                // The first run's CSVs are removed, so the second run sees only the two
                // spreadsheets and the two faulty CSVs.
                File.Delete(Path.Combine(folder, "users.csv"));
                File.Delete(Path.Combine(folder, "erin.csv"));
                File.Copy(Data("users.xlsx"), Path.Combine(folder, "users.xlsx"));
                File.Copy(Data("users.xls"), Path.Combine(folder, "users.xls"));
                // bad.csv lacks the Login column and empty.csv has only a header; both are skipped
                // and noted in the rule's log.
                File.WriteAllText(Path.Combine(folder, "bad.csv"), "User,Name\nfrank,Frank Hill\n");
                File.WriteAllText(Path.Combine(folder, "empty.csv"), "Login,Name\n");
                new ExcelImporter(session).ImportUsers("");

                DeclaredDtsField[] fields = { UserAccount.DtsFields.Full_Name, UserAccount.DtsFields.Email_1, UserAccount.DtsFields.Location,
                    UserAccount.DtsFields.Organization, UserAccount.DtsFields.Department, UserAccount.DtsFields.JobTitle, UserAccount.DtsFields.Category };
                // Carol, made by the first run, is matched by her login and updated from the
                // .xlsx; "N. School" is North School's alias, "Staff" an alias of Staff Member.
                int carol = Person(session, "carol").ID;
                Assert.Equal("Carol King|carol.king@census.example|North School|North District|IT|Technician|Staff Member", Values(Person(session, "carol"), fields));
                // New people; the missing organization, department and job are created once, the
                // category aliases resolved; a location is only looked up (West School is none).
                Assert.Equal("Gina Ross|gina@census.example||South District|Science|Teacher|Teacher", Values(Person(session, "gina"), fields));
                Assert.Equal("Dave Lee|dave@census.example|South School|South District|Science|Counselor|Student", Values(Person(session, "dave"), fields));
                // That CSV had no Organization, Department or Job column, so only the name, email
                // and category are set.
                Assert.Equal("Erin Moss|erin@census.example|||||Staff Member", Values(Person(session, "erin"), fields));
                // The record ID is unchanged, so the row was matched rather than recreated.
                Assert.Equal(carol, Person(session, "carol").ID);
                // The organization is itself a record in the users project, found by its full
                // name, and only one was created though two people named it.
                Assert.Equal(1, users.Records.GetCount(Where(UserAccount.DtsFields.Full_Name, "South District")));
                // The Department choice list gains Science once, though two rows use it.
                Assert.Single(users.Fields.GetField(UserAccount.DtsFields.Department).ChoiceValues.GetChoices().Where(c => c.Name == "Science"));
                // No location was created for the unknown school the files name.
                Assert.Null(session.Locations.FirstWithAnyKey("West School"));

                // The second run's counters and log.
                rule = new ImportRule(session) { ID = 50 };
                // The second run processed three rows: two new people were added and one existing
                // person was synchronized, while the faulty CSVs added no rows.
                Assert.Equal("3|2|1", Values(rule.DtsRecord, ConfigurationItem.DtsFields.Total_Processed, ConfigurationItem.DtsFields.Total_Added, ConfigurationItem.DtsFields.Total_Synchronized));
                string log = rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Log);
                Assert.Contains("bad.csv: it has no column Login.", log);
                Assert.Contains("empty.csv: it has no rows.", log);
                // LastRun must lie within the last five minutes, so this run stamped it.
                Assert.True(rule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.LastRun) > DateTime.Now.AddMinutes(-5));
            }
            finally
            {
                // Cleanup removes the four created logins and the created organization record,
                // whatever the assertions did.
                var added = new SQLStatementBuilder();
                added.AndToAllWhere("[tUserName] IN ('carol','dave','erin','gina') OR [tName]='South District'");
                var messages = new List<string>();
                users.Records.Delete(users.Records.GetIDs(added), ref messages);
                session.CloseSession();
            }
        }

        private static SQLStatementBuilder Where(DeclaredDtsField field, object value)
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(field.Name, value);
            return sql;
        }

        [Fact]
        public void ExcelAssetImportStopsAtTheRulesMaximumAndResumes()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            var rule = new ImportRule(session) { ID = 51 };
            // LastImportedItem is emptied so the run starts at the first row. Finally resets only
            // the maximum, since the finished run empties the marker itself.
            File.Copy(Data("assets.xlsx"), Path.Combine(RuleFolder(rule), "assets.xlsx"));
            SetRuleField(rule, ConfigurationItem.DtsFields.MaximumItems, 2);
            SetRuleField(rule, ConfigurationItem.DtsFields.LastImportedItem, "");
            try
            {
                // A maximum of 2 lets two rows through: SN-1001 updates asset 1, SN-5001 is
                // created as a laptop ("Notebook" is an alias) at a new location.
                new ExcelImporter(session).ImportAssets(false, "");
                DeclaredDtsField[] fields = { Asset.DtsFields.Name, Asset.DtsFields.AssetType, Asset.DtsFields.AssetTag, Asset.DtsFields.Location,
                    Asset.DtsFields.Allocated_To_Person, Asset.DtsFields.Manufacturer, Asset.DtsFields.Source_Name, Asset.DtsFields.ExternalID_Excel };
                // The matched row updates the existing record with ID 1 instead of creating a new
                // one.
                Assert.Equal(1, AssetWithSerial(session, "SN-1001").ID);
                // The fields, in order: name, type, tag, location, allocated person ID,
                // manufacturer, source name, and the Excel external ID, which holds the serial.
                Assert.Equal("Laptop 01|Laptop|AT-1|North School|2|Unknown|Excel assets|SN-1001", Values(AssetWithSerial(session, "SN-1001"), fields));
                Assert.Equal("Laptop 50|Laptop|AT-50|East School|3|Unknown|Excel assets|SN-5001", Values(AssetWithSerial(session, "SN-5001"), fields));
                Assert.Null(AssetWithSerial(session, "SN-5002"));
                // The serial of the last imported row is stored as the resume marker.
                Assert.Equal("SN-5001", new ImportRule(session) { ID = 51 }.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LastImportedItem));

                // The next run resumes after SN-5001 and finishes the file.
                new ExcelImporter(session).ImportAssets(false, "");
                Assert.Equal("Tablet 50|Tablet|AT-51|South School||Unknown|Excel assets|SN-5002", Values(AssetWithSerial(session, "SN-5002"), fields));
                Assert.Equal("Projector 50|Projector|AT-52|East School|2|Unknown|Excel assets|SN-5003", Values(AssetWithSerial(session, "SN-5003"), fields));
                // The finished run leaves the marker empty.
                Assert.Equal("", new ImportRule(session) { ID = 51 }.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LastImportedItem));
                // Resuming after SN-5001 did not import it a second time.
                Assert.Equal(1, session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetCount(Where(Asset.DtsFields.SerialNumber, "SN-5001")));
            }
            finally
            {
                SetRuleField(rule, ConfigurationItem.DtsFields.MaximumItems, 0);
                // The LIKE pattern removes the three created assets SN-5001 to SN-5003, and not
                // SN-1001, which was only updated.
                DeleteAssets(session, "[tSerialNumber] LIKE 'SN-50%'");
                session.CloseSession();
            }
        }

        /// <summary>Deletes the assets a test made.</summary>
        private static void DeleteAssets(MqCensusSessionCore session, string where)
        {
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            var sql = new SQLStatementBuilder();
            sql.AndToAllWhere(where);
            var messages = new List<string>();
            assets.Records.Delete(assets.Records.GetIDs(sql), ref messages);
        }

        [Fact]
        public void AssetsAreMatchedByTheirTypeAndAnyUniqueField()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            var rule = new ImportRule(session) { ID = 51 };
            string folder = RuleFolder(rule);
            // AT-4 is the tag of Tablet 01 (asset tags identify assets too, setting 3); a type
            // the project does not know creates nothing.
            File.WriteAllText(Path.Combine(folder, "match.csv"), "Serial Number,Asset Name,Type,Tag\nAT-4,Tablet 01 (renamed),Tablet,\nSN-1002,Laptop 02,Tablet,\nSN-9999,Robot,Robot,\n");
            new ExcelImporter(session).ImportAssets(true, "");
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            // The new name shows that row 1 updated asset 4 instead of creating a tablet.
            Assert.Equal("Tablet 01 (renamed)", assets.Records.GetRecord(4).GetFieldValueS(Asset.DtsFields.Name));
            // SN-1002 is a laptop: as a tablet it is another asset.
            Assert.Equal(2, assets.Records.GetCount(Where(Asset.DtsFields.SerialNumber, "SN-1002")));
            Assert.Null(AssetWithSerial(session, "SN-9999"));
            // Cleanup restores the name, and by also filtering on type ID 102 it deletes only the
            // extra SN-1002 record.
            assets.Records.GetRecord(4).UpdateField(Asset.DtsFields.Name.ID, "Tablet 01");
            DeleteAssets(session, "[tSerialNumber]='SN-1002' AND [nAssetType]=102");
            session.CloseSession();
        }

        /// <summary>
        /// Objects of this shape are written to XML; the asset import later matches tExternalID to
        /// an asset and sets its OS name from os.
        /// </summary>
        public class Device
        {
            public string tExternalID { get; set; }
            public string os { get; set; }
        }

        public class NoRetiredDevices : Converter
        {
            /// <summary>
            /// Returning false leaves the object out of the XML, so the retired device never
            /// reaches the file.
            /// </summary>
            public override bool ValidateAdd<T>(T sourceValue)
            {
                // The cast through object lets the generic T be treated as Device; any other type
                // throws InvalidCastException.
                return ((Device)(object)sourceValue).os != "Retired";
            }
        }

        /// <summary>The installation's server key (in the tests' own registry, MONO_REGISTRY_PATH).</summary>
        private const string ServerRegistryKey = "SOFTWARE\\PelsaVik\\CensusWeb\\Server\\1.0";

        [Fact]
        public void ConvertedObjectsAndCsvFilesUpdateAssetsFromTheExternalImportsFolder()
        {
            // A fresh temporary install folder is written to the registry key the installation
            // paths are read from, so the external imports folder is resolved from it.
            string install = Path.Combine(Path.GetTempPath(), "census-install-" + Guid.NewGuid().ToString("N"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServerRegistryKey))
            {
                key.SetValue("InstallFolder", install);
            }
            try
            {
                string folder = Path.Combine(VIZORInstallationPaths.ExternalImportsFolder(), "ChromeOsDevices");
                Directory.CreateDirectory(folder);
                // The custom converter decides which objects are taken.
                new Converter { CustomConverter = new NoRetiredDevices() }.ConvertToXML(new List<Device> { new Device { tExternalID = "DEV-0001", os = "ChromeOS 120" },
                    new Device { tExternalID = "DEV-0005", os = "Retired" } }, new ExtDataConversionParams { OutputFolderPath = folder, OutputFileName = "devices.xml" });
                Assert.DoesNotContain("DEV-0005", File.ReadAllText(Path.Combine(folder, "devices.xml")));
                string csv = Path.Combine(install, "models.csv");
                // DEV-0404 matches no asset, while DEV-0001's model goes into asset 1's Model
                // field.
                File.WriteAllText(csv, "tExternalID,model\nDEV-0001,CB-11\nDEV-0404,CB-12\n");
                new Converter().ConvertCSVToXML(csv, new ExtDataConversionParams { OutputFolderPath = folder, OutputFileName = "models.xml" });
                // Each conversion wrote one file: devices.xml and models.xml.
                Assert.Equal(2, Directory.GetFiles(folder, "*.xml").Length);

                MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
                // The import reads both XML files and merges the OS name and model into asset 1,
                // whose source type becomes 42.
                AssetConverter<DataRow, List<DataRow>>.ImportFromFile(session, 0, 0);
                DtsRecord asset = session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(1);
                Assert.Equal("ChromeOS 120|CB-11|42", Values(asset, Asset.DtsFields.OSName, Asset.DtsFields.Model, Asset.DtsFields.Source_Type));
                // The consumed files are removed, so the folder ends up empty.
                Assert.Empty(Directory.GetFiles(folder));
                session.CloseSession();
            }
            finally
            {
                // The registry key and the temporary install folder are removed even when an
                // assertion fails.
                Registry.LocalMachine.DeleteSubKeyTree(ServerRegistryKey);
                Directory.Delete(install, true);
            }
        }

        /// <summary>
        /// The properties hold a string, an int, a date and a list, to show how each kind becomes a
        /// cell.
        /// </summary>
        public class Source
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public DateTime Since { get; set; }
            public List<string> Tags { get; set; }
        }

        [Fact]
        public void ObjectsBecomeRowsOfTextCellsUpToTheRulesMaximum()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            var rule = new ImportRule(session) { ID = 50 };
            // With a maximum of 2, only the first two objects become rows, and the third (Name
            // "c") is left out.
            SetRuleField(rule, ConfigurationItem.DtsFields.MaximumItems, 2);
            try
            {
                var sources = new List<Source>
                {
                    new Source { Name = "a", Count = 3, Since = new DateTime(2024, 2, 1, 10, 30, 0), Tags = new List<string> { "x", "y" } },
                    new Source { Name = null, Count = 0, Since = new DateTime(2024, 3, 1), Tags = new List<string>() },
                    new Source { Name = "c" }
                };
                // The converter gets a freshly loaded rule 50, so the saved maximum applies.
                DataTable table = new ImportToDataTableConverter(null).Convert(sources, new ImportRule(session) { ID = 50 });
                // A leading tSID column comes first, then one column per property in declaration
                // order.
                Assert.Equal(new[] { "tSID", "Name", "Count", "Since", "Tags" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                // Every cell is text. The null Name is empty, the date keeps only its short date
                // (10:30 is dropped), and a list gives its first item, or empty when it has none.
                Assert.Equal(new[] { "|a|3|" + new DateTime(2024, 2, 1).ToShortDateString() + "|x", "||0|" + new DateTime(2024, 3, 1).ToShortDateString() + "|" },
                    table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(MqCenUtils.IfNull))));

                // Converting the levels below, numbers and dates are cells of their own.
                var stamps = new[] { new { Name = "a", Count = 3, Since = new DateTime(2024, 2, 1) } }.ToList();
                // An anonymous type works as well, since the columns come from its properties.
                table = new ImportToDataTableConverter(null) { ConvertPropertiesInLowerLevels = true }.Convert(stamps, new ImportRule(session) { ID = 50 });
                // The row begins with the empty tSID cell, which is why a '|' follows the
                // comma-joined column list directly.
                Assert.Equal("tSID,Name,Count,Since|a|3|" + new DateTime(2024, 2, 1).ToShortDateString(), string.Join(",", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName))
                    + string.Join("|", table.Rows[0].ItemArray.Select(MqCenUtils.IfNull)));
            }
            finally
            {
                // The maximum is set back to 0 for the other tests that use rule 50.
                SetRuleField(rule, ConfigurationItem.DtsFields.MaximumItems, 0);
                session.CloseSession();
            }
        }
    }
}
