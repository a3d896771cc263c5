using CyneZo;
using Microsoft.Win32;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace Census.Tests.RalmeVikTests
{
    /// <summary>
    /// The service (009) on the sample installation: its cycle as its timer runs it, the service
    /// started as the README starts it, and the scheduling rules its steps rest on. A cycle changes
    /// much of the installation and its directory, so each test ends by setting them up again.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private const string ServerRegistryKey = "SOFTWARE\\PelsaVik\\CensusWeb\\Server\\1.0";
        private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ServiceTests).Assembly.Location), "../../.."));
        private static readonly string ServiceFolder = Path.GetDirectoryName(typeof(RalmeVik.RalmeVikService).Assembly.Location);
        private readonly string _install = Path.Combine(Path.GetTempPath(), "census-service-" + Guid.NewGuid().ToString("N"));
        private readonly MqEventLog.EventLogLevel _logLevel = MqEventLog.CurrentLogLevel;

        /// <summary>
        /// The sample installation and directory as set up (other tests change them), an
        /// installation folder that is a new one, with the sample export files; the imports log
        /// warnings only.
        /// </summary>
        public ServiceTests()
        {
            Script("db.sh setup");
            Script("ldap.sh setup");
            MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.WarningMessage;
            Directory.CreateDirectory(Path.Combine(_install, "DataExport", "VAM"));
            File.Copy(Path.Combine(Root, "db/files/DataExport/VAM/inventory.csv"), Path.Combine(_install, "DataExport", "VAM", "inventory.csv"));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServerRegistryKey))
            {
                key.SetValue("InstallFolder", _install);
            }
            File.Delete(Path.Combine(ServiceFolder, "launches.log"));
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServerRegistryKey, false);
            Directory.Delete(_install, true);
            Script("db.sh setup");
            Script("ldap.sh setup");
            MqEventLog.CurrentLogLevel = _logLevel;
        }

        private static string Script(string args, string environment = "")
        {
            var start = new ProcessStartInfo("bash", "-c \"" + environment + " bash scripts/" + args + "\"")
            {
                WorkingDirectory = Root,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, args + ": " + output);
                return output;
            }
        }

        /// <summary>One cycle, as the service's timer runs it.</summary>
        private static void Cycle()
        {
            Type executer = typeof(RalmeVik.RalmeVikService).Assembly.GetType("RalmeVik.ServiceTasksExecuter");
            executer.GetMethod("ExecuteAll").Invoke(Activator.CreateInstance(executer, true), null);
        }

        private static DtsRecord Record(MqCensusSessionCore session, VNProject.ProjTemplate project, int id)
        {
            return session.Projects.Get(project).Records.GetRecord(id);
        }

        private static string Values(DtsRecord record, params DeclaredDtsField[] fields)
        {
            return string.Join("|", fields.Select(f => record.GetFieldValueS(f)));
        }

        private static int Count(VNProject project, string where)
        {
            var sql = new SQLStatementBuilder();
            sql.AndToAllWhere(where);
            return project.Records.GetIDs(sql).Length;
        }

        private static string Sessions(VNDataStore licences, string where)
        {
            return string.Join(",", licences.ExecuteQuery("SELECT [tLogonName] FROM [tblViewSessions] " + where + "ORDER BY [nID]").Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
        }

        private static string Launches(string folder)
        {
            string log = Path.Combine(folder, "launches.log");
            return File.Exists(log) ? string.Join(";", File.ReadAllLines(log).Select(l => l.Substring(l.IndexOf(' ') + 1).Trim())) : "";
        }

        [Fact]
        public void OneCycleRunsEveryDueStepOfTheInstallationAndASecondOneIsSkippedMeanwhile()
        {
            VNDataStore licences = CyneZoTests.TestDb.Open("CensusLic", VNDataStore.DataStoreType.cenLicenses);
            string unexpired = Sessions(licences, "WHERE [dExpiration] IS NULL OR [dExpiration]>=NOW() ");
            var first = new Thread(Cycle);
            first.Start();
            Thread.Sleep(3000);
            var skipped = Stopwatch.StartNew();
            Cycle();
            Assert.True(first.IsAlive && skipped.ElapsedMilliseconds < 3000);
            first.Join();

            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            VNProject users = session.Projects.GetUsersProject();
            VNProject config = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems);
            // Bob's expired logon token is gone, the others stay.
            Assert.Equal(unexpired, Sessions(licences, ""));
            // The due imports ran against their stand-ins.
            Assert.Equal(5, Count(assets, "[nIntegrationSource]=56"));
            Assert.True(Count(users, "[tExternalIDPowerSchool] IS NOT NULL") > 0 && Count(users, "[tExternalID] LIKE 'or-%'") > 0);
            // The Vector discovery connector exported with the local connector (the stand-in in its
            // folder), then its definition imported the export; SolarWinds' does not export locally.
            Assert.Equal("VNExtConnector.exe", Launches(Path.Combine(_install, "DataExport", "VAM")));
            Assert.Equal("", Launches(Path.Combine(_install, "DataExport", "Solarwinds")));
            Assert.Equal("Latitude 5440|Windows 11", Values(assets.Records.GetRecord(Asset.DtsFields.SerialNumber, "SN-1001"), Asset.DtsFields.Model, Asset.DtsFields.OSName));
            Assert.Equal("Lab PC 01|OptiPlex 7010", Values(assets.Records.GetRecord(Asset.DtsFields.SerialNumber, "SN-4001"), Asset.DtsFields.Name, Asset.DtsFields.Model));
            // Google's full sync and network discovery (not awaited) reached the stand-in program.
            for (int i = 0; i < 20 && !Launches(ServiceFolder).Contains("MqSWDisc.exe"); i++)
            {
                Thread.Sleep(500);
            }
            Assert.Equal(new[] { "MqSWDisc.exe", "VNConfigUtils.exe 2" }, Launches(ServiceFolder).Split(';').OrderBy(l => l));
            // The due tasks finished (the SCCM connector has no interval, SolarWinds' exported
            // nothing); the sample data was removed on request.
            Assert.Equal("0,1,0,1,1,1,1,1,1", string.Join(",", Enumerable.Range(70, 9).Select(id => Record(session, VNProject.ProjTemplate.ConfigurationItems, id).GetFieldValueD(ConfigurationItem.DtsFields.LastRun) > DateTime.Now.AddMinutes(-5) ? 1 : 0)));
            Assert.Equal(0, Record(session, VNProject.ProjTemplate.ConfigurationItems, 78).GetFieldValueL(ConfigurationItem.DtsFields.RunNow));
            Assert.Equal(new[] { 1, 2 }, session.Projects.Get(VNProject.ProjTemplate.Installations).Records.GetIDs(new SQLStatementBuilder()));
            // Asset maintenance: the type's cost, the installations' allocations, warranty,
            // depreciation and the unit's location.
            Assert.Equal(329m, Record(session, VNProject.ProjTemplate.Assets, 5).GetFieldValueC(Asset.DtsFields.Cost));
            Assert.Equal(2, Record(session, VNProject.ProjTemplate.Assets, 104).GetFieldValueL(Asset.DtsFields.Total_Allocated));
            DtsRecord laptop = Record(session, VNProject.ProjTemplate.Assets, 1);
            Assert.Equal(new DateTime(2026, 8, 21), laptop.GetFieldValueD(Asset.DtsFields.Warranty_Expiration_Date));
            int monthsUsed = (DateTime.Today.Year - 2023) * 12 + DateTime.Today.Month - 8;
            Assert.Equal(Math.Round(899m * Math.Max(0, 1 - monthsUsed / 48m), 2), laptop.GetFieldValueC(Asset.DtsFields.Current_Value));
            Assert.Equal(1, Record(session, VNProject.ProjTemplate.Assets, 3).GetFieldValueL(Asset.DtsFields.Location));
            // Ann's invoice reading became a money transaction pending an approval, which the
            // actions cycle started (awaiting approval) with ann's queued actions.
            int transaction = Record(session, VNProject.ProjTemplate.Charges, 1).GetFieldValueL(MoneyTransaction.DtsFields.Money_Transaction);
            DtsRecord charge = Record(session, VNProject.ProjTemplate.Charges, transaction);
            Assert.Equal("Printing, September 2024|2|25.0000|1", Values(charge, MoneyTransaction.DtsFields.Name, MoneyTransaction.DtsFields.Person, MoneyTransaction.DtsFields.Amount, MoneyTransaction.DtsFields.Status));
            DtsRecord approval = Record(session, VNProject.ProjTemplate.Actions, charge.GetFieldValueL(MoneyTransaction.DtsFields.Approval_Action));
            Assert.Equal("6|14", Values(approval, VNAction.DtsFields.ActionType, VNAction.DtsFields.Status));
            Assert.Equal("uid=newstarter,ou=Staff,dc=census,dc=example", DirectoryServicesAdapterTests.ManageDirectoryTests.Entry("(uid=newstarter)")["dn"]);
            // The OAuth 2 integration's token was refreshed at the Google stand-in.
            Assert.StartsWith("ya29.", Record(session, VNProject.ProjTemplate.ConfigurationItems, 79).GetFieldValueS(ConfigurationItem.DtsFields.AccessToken));
            // Ivy's location came in; the Charges view was generated.
            Assert.Equal("Harbour Campus", session.Locations.Get(Record(session, VNProject.ProjTemplate.Users, 11).GetFieldValueL(UserAccount.DtsFields.Location)).ResolveFullName());
            Assert.Equal("/connect/view/Charges", licences.ExecuteScalar("SELECT [tURL] FROM [tblWebViews] WHERE [nID]=3 AND [fPending]=0"));
            // Bob, not seen for 60 days, is inactive and needs attention; frank is as he was. The
            // KPIs wait for an edition the sample does not have.
            Assert.Equal("2|1", Values(Record(session, VNProject.ProjTemplate.Users, 3), UserAccount.DtsFields.State, UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently));
            Assert.Equal("1|", Values(Record(session, VNProject.ProjTemplate.Users, 4), UserAccount.DtsFields.State, UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently));
            Assert.Equal("", Record(session, VNProject.ProjTemplate.Users, 10).GetFieldValueS(UserAccount.DtsFields.KPI_Members));
            session.CloseSession();
        }

        /// <summary>The service's log, its entries' messages oldest first.</summary>
        private static string[] ServiceLog()
        {
            string folder = Path.Combine(Root, ".run/service/eventlog/Application");
            return !Directory.Exists(folder) ? new string[0] : Directory.GetFiles(folder, "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => string.Join("\n", File.ReadAllLines(f).Skip(6)).TrimEnd('\0', '\n', ' ')).ToArray();
        }

        [Fact]
        public void TheStartedServiceRunsCyclesOnItsTimerPastASourceThatDoesNotAnswerRefreshingTokensUntilItIsStopped()
        {
            // PowerSchool's address answers nothing.
            VNDataStore config = CyneZoTests.TestDb.Open("CensusConfig", VNDataStore.DataStoreType.cenDat);
            config.ExecuteNonQuery("UPDATE [tblDts] SET [tServiceURL]='http://127.0.0.1:9/powerschool/' WHERE [nID]=58");
            // Office 365 mail's consent through the web app (Microsoft's token endpoint, over https);
            // Google Workspace's refresh token is its client's.
            using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                Uri consent = browser.GetAsync("http://127.0.0.1:8080/connect/MSAuth/Mail/62").Result.Headers.Location;
                browser.GetAsync(browser.GetAsync(consent).Result.Headers.Location).Wait();
            }
            config.ExecuteNonQuery("UPDATE [tblDts] SET [tRefreshToken]='sample-google-refresh-token' WHERE [nID]=52");
            try
            {
                Assert.Contains("a cycle every 2 s", Script("service.sh start", "CENSUS_SERVICE_INTERVAL=2"));
                string[] log = ServiceLog();
                for (int i = 0; i < 120 && log.Count(m => m.StartsWith("Running the User Maintenance Tasks")) < 1; i++)
                {
                    Thread.Sleep(1000);
                    log = ServiceLog();
                }
                Script("service.sh stop");
                log = ServiceLog();
                Assert.Equal("RalmeVikService started: a cycle every 2 s", log.First());
                Assert.Contains("RalmeVikService stopped", log);
                // The timer started the cycle; ticks while it ran started no other one; the source
                // that does not answer was logged and the cycle went on to its last step.
                int start = Array.FindIndex(log, m => m.StartsWith("Start ExecuteAll"));
                int end = Array.FindIndex(log, m => m.StartsWith("Running the User Maintenance Tasks"));
                Assert.True(start > 0 && end > start);
                Assert.DoesNotContain(log.Skip(start + 1).Take(end - start), m => m.StartsWith("Start ExecuteAll"));
                int powerSchool = Array.FindIndex(log, m => m.StartsWith("Importing from PowerSchool"));
                Assert.Contains(log.Skip(powerSchool).Take(end - powerSchool), m => m.Contains("Connection refused"));
                foreach (string integration in new[] { "Google Workspace", "Office 365 mail (help desk)", "Google mail (OAuth 2)" })
                {
                    Assert.Contains("Oauth2: refreshed the access token of " + integration, log);
                }
                Assert.False(File.Exists(Path.Combine(Root, ".run/service/service.lock")));
            }
            finally
            {
                Script("service.sh stop");
            }
        }

        [Fact]
        public void AScheduledTaskRunsWhenEnabledAndDueOrAskedForAndRecordsOnlyARunThatSaysItRan()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            VNProject config = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems);
            int runs = 0;
            ScheduledTask.ExecuteTask run = s => ++runs > 0;
            ScheduledTask.ExecuteTask fail = s => false;

            // No interval: not enabled, so never run.
            var sccm = new ScheduledTask(config, ConfigurationItem.RecordIDs.SCCM_Connector);
            sccm.SetEnabledFromInterval();
            sccm.ExecuteIfTimeToRun(run);
            Assert.Equal(YesNo.Values.No, sccm.Enabled);
            Assert.Equal(0, runs);

            // Never run: due. A run that fails is not recorded, so it is due again; one that runs is.
            var actions = new ScheduledTask(config, ConfigurationItem.RecordIDs.Execute_Actions);
            actions.SetEnabledFromInterval();
            actions.ExecuteIfTimeToRun(fail);
            Assert.True(actions.IsTimeToRun());
            actions.ExecuteIfTimeToRun(run);
            actions.ExecuteIfTimeToRun(run);
            Assert.Equal(1, runs);
            Assert.False(actions.IsTimeToRun());

            // Its interval passed: due again.
            actions.DtsRecord.UpdateField(ConfigurationItem.DtsFields.LastRun.ID, DateTime.Now.AddMinutes(-6));
            Assert.True(actions.IsTimeToRun());

            // Asked for now: due whatever the interval, and no longer asked for once run.
            ScheduledTask depreciation = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.Depreciation_Calculator);
            depreciation.FinishRun();
            Assert.False(depreciation.IsTimeToRun());
            depreciation.DtsRecord.UpdateField(ConfigurationItem.DtsFields.RunNow.ID, 1);
            Assert.True(depreciation.IsTimeToRun());
            depreciation.FinishRun();
            Assert.False(depreciation.RunNow || depreciation.IsTimeToRun());
            session.CloseSession();
        }
    }
}
