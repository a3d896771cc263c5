/*
 * Runs the HR/IT action engine and the asset request and allocation code against the sample
 * installation, then checks what they leave in the databases, the directory and the file system.
 * Each test logs on as the administrator through SessionTests.LogOn, makes the records it needs,
 * and undoes them in a finally block, because the other tests depend on the sample data's record
 * IDs and values. The helpers read an action's row in tblActionExec through the Actions project's
 * data store and write the execute mode into settings row 1 of the licence database. The tests set
 * mode 2 there for a cycle and write back 3, the value SessionTests reads.
 */
using CyneZo;
using Microsoft.Win32;
using MqCenCore;
using MqHRITActionExec;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Census.Tests.MqHRITActionExecTests
{
    /// <summary>
    /// The HR/IT action cycle on the sample installation: ann's queued provisioning actions
    /// (1-9), frank's ended job and his deprovisioning actions (10, 11), the expired projector
    /// (asset 6, action 12), the resources (assets 4-6) and the asset requests (actions 20, 21 for
    /// request 7; bulk asset 8).
    /// </summary>
    public class ActionTests
    {
        /// <summary>
        /// Opened once for the whole class; within these tests only SetExecuteMode writes through
        /// it.
        /// </summary>
        private static readonly VNDataStore Licences = CyneZoTests.TestDb.Open("CensusLic", VNDataStore.DataStoreType.cenLicenses);

        /// <summary>
        /// The execution rows, their ticket IDs and states, and the mail queue are all read from
        /// the Actions project's data store.
        /// </summary>
        private static VNDataStore ActionsStore(MqCensusSessionCore session)
        {
            return session.Projects.Get(VNProject.ProjTemplate.Actions).DataStore(VNDataStore.DataStoreType.cenDat);
        }

        /// <summary>The action's run state (0: not queued).</summary>
        private static int ExecStatus(MqCensusSessionCore session, int actionID)
        {
            // The action ID is an int concatenated into the SQL, so only a number ever reaches the
            // WHERE clause.
            return MqCenUtils.IfNullL(ActionsStore(session).ExecuteScalar("SELECT [nStatus] FROM [tblActionExec] WHERE [nActionID]=" + actionID));
        }

        private static string Statuses(MqCensusSessionCore session, params int[] actionIDs)
        {
            // One status per ID, comma-separated in the order the IDs are passed, e.g. "3,1" for
            // two actions.
            return string.Join(",", actionIDs.Select(id => ExecStatus(session, id)));
        }

        private static void SetExecuteMode(int mode)
        {
            // The mode is stored as text, hence the quotes around the number.
            Licences.ExecuteNonQuery("UPDATE [tblSettings] SET [tValue]='" + mode + "' WHERE [nID]=1");
        }

        private static DtsRecord Record(MqCensusSessionCore session, VNProject.ProjTemplate project, int id)
        {
            return session.Projects.Get(project).Records.GetRecord(id);
        }

        private static string Values(DtsRecord record, params DeclaredDtsField[] fields)
        {
            // Field values as strings, joined with '|' in the order the fields are passed, so
            // expected strings follow that order.
            return string.Join("|", fields.Select(f => record.GetFieldValueS(f)));
        }

        [Fact]
        public void TheCycleQueuesStartsAndFollowsUpActions()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            // Asset IDs before the cycle, so the finally block deletes exactly the assets the
            // cycle created and no sample asset.
            int[] before = assets.Records.GetIDs(new SQLStatementBuilder());
            SetExecuteMode(2);
            // Deleting the flag files that actions 3 and 12 create makes their presence after the
            // run show that this cycle ran those actions.
            File.Delete("/tmp/census-action-3.flag");
            File.Delete("/tmp/census-action-12.flag");
            try
            {
                // The engine reads the mode set above through the session.
                new MqHRITActionExec.MqHRITActionExec().ExecuteActions(session);

                // Frank's job ended: he is terminated and his deprovisioning actions were queued
                // and started; the expired projector's action too.
                Assert.Equal((int)UserAccount.EmploymentStatus.Terminated, Record(session, VNProject.ProjTemplate.Users, 4).GetFieldValueL(UserAccount.DtsFields.Status));
                // Tickets, the manual action and the approval wait; the others ran; 8 followed 7
                // once it ended, 9 may not start before 2099.
                Assert.Equal("2,2,3,3,2,2,3,3,1,3,3,3", Statuses(session, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12));
                Assert.True(File.Exists("/tmp/census-action-3.flag") && File.Exists("/tmp/census-action-12.flag"));
                VNDataStore actions = ActionsStore(session);
                // Exactly two mails are queued, in ID order: the welcome mail to the new user and
                // the leaver mail to the IT address.
                Assert.Equal(new[] { "ann@census.example|Welcome: Welcome mail", "it@census.example|Leaver: Leaver mail" },
                    actions.ExecuteQuery("SELECT [tRecipients], [tSubject] FROM [tblMailQueue] ORDER BY [nID]").Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "|" + r[1]));
                // Action 6, the approval, stands at status 14 while it waits.
                Assert.Equal(14, Record(session, VNProject.ProjTemplate.Actions, 6).GetFieldValueL(VNAction.DtsFields.Status));
                // The directory: the new starter's account (made from ann's names, to change its
                // password at logon) is disabled until day one, and so is the leaver's.
                Dictionary<string, string> starter = DirectoryServicesAdapterTests.ManageDirectoryTests.Entry("(uid=newstarter)");
                // The new starter's dn, names, lock time and reset flag are compared in this
                // order.
                Assert.Equal("uid=newstarter,ou=Staff,dc=census,dc=example|Ann|Smith|000001010000Z|TRUE",
                    string.Join("|", new[] { "dn", "givenName", "sn", "pwdAccountLockedTime", "pwdReset" }.Select(a => starter[a])));
                // The leaver's entry carries the same lock value as the new starter's.
                Assert.Equal("000001010000Z", DirectoryServicesAdapterTests.ManageDirectoryTests.Entry("(uid=frank)")["pwdAccountLockedTime"]);

                // The tickets: from the help desk template, and from the default values with their macros.
                int helpDeskTicket = MqCenUtils.IfNullL(actions.ExecuteScalar("SELECT [nTicketID] FROM [tblActionExec] WHERE [nActionID]=1"));
                // tName is read through a field declared by ID 1. Contact 2 is the sample user's
                // ID, and the owner comes from the help desk template.
                Assert.Equal("Set up a new starter|2|Open|it-team", Values(Record(session, VNProject.ProjTemplate.HelpDesk, helpDeskTicket),
                    new DeclaredDtsField(1, "tName"), HDTicket.DtsFields.Contact, HDTicket.DtsFields.State, HDTicket.DtsFields.Owner));
                int change = MqCenUtils.IfNullL(actions.ExecuteScalar("SELECT [nTicketID] FROM [tblActionExec] WHERE [nActionID]=2"));
                // The change ticket's name carries the employee number 2 from the default values'
                // macros.
                Assert.Equal("Laptop for employee 2|2", Values(Record(session, VNProject.ProjTemplate.ChangeMgmt, change), new DeclaredDtsField(1, "tName"), ChangeRequest.DtsFields.Contact));

                // Resources: 4 (no actions) is provisioned; 5 and 6 are deprovisioned once their actions ended.
                Assert.Equal("2|4|4", string.Join("|", new[] { 4, 5, 6 }.Select(id => assets.Records.GetRecord(id).GetFieldValueS(Asset.DtsFields.Provisioning_Status))));

                // Request 20 (create with the requester as owner) got a new tablet for ann.
                int created = assets.Records.GetIDs(new SQLStatementBuilder()).Except(before).Single();
                Assert.Equal("Tablet|2", Values(assets.Records.GetRecord(created), Asset.DtsFields.AssetType, Asset.DtsFields.Allocated_To_Person));
                // The request action moves to status 23 with one asset fulfilled, and its
                // allocated asset list is the new asset's ID.
                Assert.Equal("23|1|" + created, Values(Record(session, VNProject.ProjTemplate.Actions, 20), VNAction.DtsFields.Status, VNAction.DtsFields.Number_Fulfilled, VNAction.DtsFields.Allocated_Assets));

                // The ticket is closed, the badge handed over, the approval given: the next cycle ends them.
                Record(session, VNProject.ProjTemplate.HelpDesk, helpDeskTicket).UpdateField(HDTicket.DtsFields.State.ID, 3);
                // Status 40 on action 5 and 20 on action 6 are the changes the comment above
                // names; the second run then ends those actions.
                Record(session, VNProject.ProjTemplate.Actions, 5).UpdateField(VNAction.DtsFields.Status.ID, 40);
                Record(session, VNProject.ProjTemplate.Actions, 6).UpdateField(VNAction.DtsFields.Status.ID, 20);
                new MqHRITActionExec.MqHRITActionExec().ExecuteActions(session);
                // Actions 1, 5 and 6 reach 3, while action 2 stays at 2 because nothing changed
                // its ticket.
                Assert.Equal("3,2,3,3", Statuses(session, 1, 2, 5, 6));
                Assert.Equal("Closed", actions.ExecuteScalar("SELECT [tTicketState] FROM [tblActionExec] WHERE [nActionID]=1"));
            }
            finally
            {
                var messages = new List<string>();
                // Delete fills the ref list with messages; they are not checked here.
                assets.Records.Delete(assets.Records.GetIDs(new SQLStatementBuilder()).Except(before).ToArray(), ref messages);
                // Mode 3 is written back even when an assert failed, so later tests see the sample
                // value.
                SetExecuteMode(3);
                // The new starter's directory account is deleted and the leaver's enabled again,
                // so the directory is back as the sample set it up.
                var directory = DirectoryServicesAdapter.ManageDirectoryFactory.Create(DirectoryServicesAdapter.DirectoryService.ActiveDirectory);
                string domain = session.Settings.GetSettingValue(ConfigurationItemManager.Setting.ADDomain);
                directory.DeleteUser(domain, "newstarter", "Administrator", "Census.Admin1");
                directory.EnableAccount(domain, "frank", "Administrator", "Census.Admin1");
                session.CloseSession();
            }
        }

        [Fact]
        public void ComEntriesQueueTheActionsOfAnEmployeeOrAResource()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            VNProject actionsProject = session.Projects.Get(VNProject.ProjTemplate.Actions);
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            // One value collection serves both creates. Setting EmployeeID to null before the
            // second create gives an action tied to no employee, with the same name, type and
            // event.
            FieldValueCollection values = actionsProject.FieldValuesToSave();
            values.Add(VNAction.DtsFields.Name, "Give bob a locker");
            values.Add(VNAction.DtsFields.ActionType, (int)VNAction.ActionTypeEnum.Manual);
            values.Add(VNAction.DtsFields.EventType, (int)actionEventType.provisioning);
            values.Add(VNAction.DtsFields.EmployeeID, 3);
            int forBob = actionsProject.Records.Create(values);
            values.Add(VNAction.DtsFields.EmployeeID, null);
            int forResource = actionsProject.Records.Create(values);
            // tblActRes links the second action to asset 1, so only the resource route can queue
            // it.
            assets.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteNonQuery("INSERT INTO [tblActRes] VALUES (" + forResource + ", 1, 2)");
            try
            {
                var exec = new MqHRITActionExec.MqHRITActionExec();
                // Queuing employee 3's provisioning actions queues the employee-bound action at 1
                // and leaves the resource-bound one unqueued at 0.
                exec.AddActionsToBeExecuted(actionsProject.DataStore(VNDataStore.DataStoreType.cenAssetsDat).MQDataStore, actionsProject.DataStore(VNDataStore.DataStoreType.cenDat).MQDataStore,
                    3, actionEventType.provisioning, session.CenSessionApp);
                Assert.Equal(1, ExecStatus(session, forBob));
                Assert.Equal(0, ExecStatus(session, forResource));
                // The data stores are passed as null here. Queuing asset 1's actions for the
                // Provisioned target queues the linked action and marks the asset Provisioning.
                exec.AddActionsToBeExecutedByResource(null, null, 1, (int)Resource.Status.Provisioned, actionEventType.provisioning, session.CenSessionApp);
                Assert.Equal(1, ExecStatus(session, forResource));
                Assert.Equal((int)Resource.Status.Provisioning, assets.Records.GetRecord(1).GetFieldValueL(Asset.DtsFields.Provisioning_Status));
                // The test only requires that running the queue does not throw; its results are
                // not checked.
                exec.PerformActions(actionsProject.MqProject, session.CenSessionApp);
            }
            finally
            {
                // The execution rows and the link row are removed before the action records, and
                // asset 1's provisioning status is cleared to null.
                ActionsStore(session).ExecuteNonQuery("DELETE FROM [tblActionExec] WHERE [nActionID] IN (" + forBob + "," + forResource + ")");
                assets.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteNonQuery("DELETE FROM [tblActRes] WHERE [nActID]=" + forResource);
                assets.Records.GetRecord(1).UpdateField(Asset.DtsFields.Provisioning_Status.ID, null);
                var messages = new List<string>();
                actionsProject.Records.Delete(new[] { forBob, forResource }, ref messages);
                session.CloseSession();
            }
        }

        [Fact]
        public void ValidateOnlyModeLogsWhatAnActionWouldDo()
        {
            // A fresh temporary folder is registered as the install folder, so the action log is
            // the only file in its log folder.
            string install = Path.Combine(Path.GetTempPath(), "census-install-" + Guid.NewGuid().ToString("N"));
            // The install folder is read from this machine-wide registry key; writing it needs
            // rights to HKEY_LOCAL_MACHINE.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\PelsaVik\\CensusWeb\\Server\\1.0"))
            {
                key.SetValue("InstallFolder", install);
            }
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            VNProject actionsProject = session.Projects.Get(VNProject.ProjTemplate.Actions);
            FieldValueCollection values = actionsProject.FieldValuesToSave();
            values.Add(VNAction.DtsFields.ActionType, (int)VNAction.ActionTypeEnum.HelpDeskTicket);
            values.Add(VNAction.DtsFields.TemplateTicketID, 1);
            int id = actionsProject.Records.Create(values);
            try
            {
                // Queues the new action, then loads it back as a queued action through a filter
                // that uses the alias a.
                new ExecutableActions(session).AddToBeExecuted(new[] { id });
                var queued = new MqActionCol();
                queued.Load("a.[nID]=" + id, ActionsStore(session), null);
                // The ticket count before the call, to show validate-only mode creates no ticket.
                int tickets = session.Projects.Get(VNProject.ProjTemplate.HelpDesk).Records.GetCount(new SQLStatementBuilder());
                // In validate-only mode the handler returns true and logs the ticket it would
                // create.
                Assert.True(new MqHDTicket().HandleCreateHelpDeskTicket(queued.Item(id), actionsProject, ExecutableActions.ExecuteMode.ExecuteModeValidateOnly));

                string log = File.ReadAllText(Directory.GetFiles(Path.Combine(install, "ActionExecLogs")).Single());
                Assert.Contains("Running Action " + id + " in log mode - Ticket would have been created in Actions based on template 1", log);
                // The action is still marked Terminated although it did nothing.
                Assert.Equal((int)VNAction.ExecutionStatus.Terminated, ExecStatus(session, id));
                Assert.Equal(tickets, session.Projects.Get(VNProject.ProjTemplate.HelpDesk).Records.GetCount(new SQLStatementBuilder()));
            }
            finally
            {
                ActionsStore(session).ExecuteNonQuery("DELETE FROM [tblActionExec] WHERE [nActionID]=" + id);
                var messages = new List<string>();
                actionsProject.Records.Delete(new[] { id }, ref messages);
                // The registry key and the folder are removed even when an assert failed.
                Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\PelsaVik\\CensusWeb\\Server\\1.0");
                Directory.Delete(install, true);
                session.CloseSession();
            }
        }

        [Fact]
        public void ACommandRunsItsProgramWithItsQuotedArgumentsAndOneThatCannotStartIsNotComplete()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            VNProject actionsProject = session.Projects.Get(VNProject.ProjTemplate.Actions);
            // The spaces in the flag path check that the quoting keeps it one argument to touch.
            string flag = "/tmp/census command " + Guid.NewGuid().ToString("N") + ".flag";
            var ids = new List<int>();
            // The first command prints 100000 lines and then creates the flag; the second is a
            // program path that does not exist.
            foreach (string command in new[] { "sh -c \"seq 1 100000; touch '" + flag + "'\"", "/nonexistent/census-program" })
            {
                FieldValueCollection values = actionsProject.FieldValuesToSave();
                values.Add(VNAction.DtsFields.ActionType, (int)VNAction.ActionTypeEnum.Command);
                values.Add(VNAction.DtsFields.Command, command);
                ids.Add(actionsProject.Records.Create(values));
            }
            try
            {
                new ExecutableActions(session).AddToBeExecuted(ids.ToArray());
                var queued = new MqActionCol();
                queued.Load("a.[nID] IN (" + string.Join(",", ids) + ")", ActionsStore(session), null);
                // MqCommand is reached by reflection from the assembly that holds VNAssetMgr, so
                // the test depends on that type name and on HandleRunCommand's parameter list.
                Type type = typeof(VNAssetMgr).Assembly.GetType("MqHRITActionExec.MqCommand");
                Func<int, object> run = id => type.GetMethod("HandleRunCommand").Invoke(Activator.CreateInstance(type), new object[] {
                    session.CenSessionApp, actionsProject.MqProject, queued.Item(id), ActionsStore(session).MQDataStore, ExecutableActions.ExecuteMode.ExecuteActionsOnly });

                // The program is sh, whatever is quoted after it; its long output does not hold it up.
                Assert.True((bool)run(ids[0]));
                // Polls up to 100 times at 200 ms, about 20 seconds, because the call may return
                // before the command has created the flag.
                for (int i = 0; i < 100 && !File.Exists(flag); i++)
                {
                    System.Threading.Thread.Sleep(200);
                }
                Assert.True(File.Exists(flag));
                // A program that cannot start makes the handler return false.
                Assert.False((bool)run(ids[1]));
                // The started command's action is at 3; the one that could not start stays at 1.
                Assert.Equal("3,1", Statuses(session, ids.ToArray()));
            }
            finally
            {
                File.Delete(flag);
                ActionsStore(session).ExecuteNonQuery("DELETE FROM [tblActionExec] WHERE [nActionID] IN (" + string.Join(",", ids) + ")");
                var messages = new List<string>();
                actionsProject.Records.Delete(ids.ToArray(), ref messages);
                session.CloseSession();
            }
        }

        [Fact]
        public void ARequestGetsAnActionWithItsOwnerAndVotersUnlessThePersonIsExempt()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            VNProject actionsProject = session.Projects.Get(VNProject.ProjTemplate.Actions);
            DtsRecord ann = Record(session, VNProject.ProjTemplate.Users, 2);
            var created = new List<int>();
            // One manager creates both request actions; each call returns the new action's ID,
            // kept for deletion.
            var manager = new VNAssetMgr();
            try
            {
                created.Add(manager.GenerateRequestAction(102, 7, null, null, assetRequestType.request));
                // The twelve fields are compared in this order, from the name through to the
                // action type.
                DeclaredDtsField[] fields = { VNAction.DtsFields.Name, VNAction.DtsFields.Summary, VNAction.DtsFields.Owner, VNAction.DtsFields.Voters_ID1,
                    VNAction.DtsFields.Voters_ID2, VNAction.DtsFields.Status, VNAction.DtsFields.Priority, VNAction.DtsFields.Assigned_Work_Team,
                    VNAction.DtsFields.Submitter, VNAction.DtsFields.RequestedAssetOwner, VNAction.DtsFields.Asset_Request_ID, VNAction.DtsFields.ActionType };
                // Level 2's voters name the request's owner (bob, 3) through a macro.
                Assert.Equal("Asset request|Request for a Tablet|1|IT Managers|Principals;3|14|2|3|1|2|7|8", Values(actionsProject.Records.GetRecord(created[0]), fields));

                // In the IT group, ann needs no level 1 approval: level 2 decides (the same manager
                // opens a session again).
                ann.UpdateField(UserAccount.DtsFields.Groups.ID, "IT");
                // The same request again after the sample user joins the IT group.
                created.Add(manager.GenerateRequestAction(102, 7, null, null, assetRequestType.request));
                // No level 1 voters are set, and the status is 15 rather than 14.
                Assert.Equal("|Principals;3|15", Values(actionsProject.Records.GetRecord(created[1]), VNAction.DtsFields.Voters_ID1, VNAction.DtsFields.Voters_ID2, VNAction.DtsFields.Status));
            }
            finally
            {
                // Teachers is the sample user's group in the sample data.
                ann.UpdateField(UserAccount.DtsFields.Groups.ID, "Teachers");
                var messages = new List<string>();
                actionsProject.Records.Delete(created.ToArray(), ref messages);
                session.CloseSession();
            }
        }

        [Fact]
        public void FulfillingARequestGivesTheAssetItsDetailsAndPersonUntilAllAreGiven()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            FieldValueCollection values = assets.FieldValuesToSave();
            values.Add(Asset.DtsFields.Name, "Spare tablet");
            // A bare asset with only a name; fulfilling request 21 fills in the rest.
            int asset = assets.Records.Create(values);
            DtsRecord request = Record(session, VNProject.ProjTemplate.Actions, 21);
            try
            {
                string message = "";
                // On success Fulfill returns true and leaves the ref message empty.
                Assert.True(new VNAssetMgr().Fulfill(asset, 21, session.CenSessionApp, ref message));
                Assert.Equal("", message);
                // The asset keeps its own name but takes the request's asset type and person 2.
                Assert.Equal("Spare tablet|Tablet|2", Values(assets.Records.GetRecord(asset), Asset.DtsFields.Name, Asset.DtsFields.AssetType, Asset.DtsFields.Allocated_To_Person));
                // Request 21 moves to status 14 with one fulfilled and this asset as its allocated
                // assets.
                Assert.Equal("14|1|" + asset, Values(Record(session, VNProject.ProjTemplate.Actions, 21), VNAction.DtsFields.Status, VNAction.DtsFields.Number_Fulfilled, VNAction.DtsFields.Allocated_Assets));

                request.UpdateField(VNAction.DtsFields.Number_Fulfilled.ID, 2);
                // With the fulfilled count raised to 2, Fulfill returns false and explains why in
                // the ref message.
                Assert.False(new VNAssetMgr().Fulfill(asset, 21, session.CenSessionApp, ref message));
                Assert.Equal("The requested number of assets have already been fulfilled.", message);
            }
            finally
            {
                // One Update sets the fulfilled count back to 0 and clears the allocated assets.
                FieldValueCollection reset = request.FieldValuesToSave();
                reset.Add(VNAction.DtsFields.Number_Fulfilled, 0);
                reset.Add(VNAction.DtsFields.Allocated_Assets, null);
                request.Update(reset);
                var messages = new List<string>();
                assets.Records.Delete(new[] { asset }, ref messages);
                session.CloseSession();
            }
        }

        [Fact]
        public void ABulkAssetsTotalsComeFromItsPurchasesAndTheAssetsDrawnFromIt()
        {
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            DeclaredDtsField[] totals = { Asset.DtsFields.Current_Quantity, Asset.DtsFields.Total_Allocated, Asset.DtsFields.Total_Purchased,
                Asset.DtsFields.Total_Costs_Over_Time, Asset.DtsFields.Average_Total_Cost_Per_Unit, Asset.DtsFields.Amount_to_Order };
            try
            {
                // 10 bought for 1234.50, 4 drawn (assets 3 and 6), at most 8 kept: 6 in stock, 2 to order.
                Assert.True(new VNAssetAllocation().SetAllocatedTotals(8, null));
                // Worked through: 1234.50 / 10 = 123.45 a unit, 10 - 4 = 6 in stock, and 8 - 6 = 2
                // to order.
                Assert.Equal("6|4|10|1234.5000|123.4500|2", Values(assets.Records.GetRecord(8), totals));
                // A returned asset no longer counts; stock above the maximum orders nothing.
                assets.Records.GetRecord(6).UpdateField(Asset.DtsFields.Status.ID, (int)Asset.AssetStatusType.Deleted_or_Returned);
                // Returning asset 6 leaves asset 3's 2 drawn, so stock is 10 - 2 = 8, which
                // reaches the maximum of 8 and orders 0.
                Assert.True(new VNAssetAllocation().SetBulkAssetAllocatedTotals(8, assets));
                Assert.Equal("8|2|10|1234.5000|123.4500|0", Values(assets.Records.GetRecord(8), totals));
                // ID 0 names no bulk asset, and the call returns false.
                Assert.False(new VNAssetAllocation().SetBulkAssetAllocatedTotals(0, assets));

                // Purchases or allocations that cannot be read leave the totals as they were.
                assets.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteNonQuery("RENAME TABLE [tblAssetPurch] TO [tblAssetPurchAway]");
                // With the purchases table renamed away, the call returns false.
                Assert.False(new VNAssetAllocation().SetBulkAssetAllocatedTotals(8, assets));
                assets.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteNonQuery("RENAME TABLE [tblAssetPurchAway] TO [tblAssetPurch]");
                assets.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteNonQuery("ALTER TABLE [tblDts] RENAME COLUMN [nRelatedBulkAsset] TO [nRelatedBulkAssetAway]");
                // The same happens when tblDts has no nRelatedBulkAsset column, the column that
                // links assets to their bulk asset.
                Assert.False(new VNAssetAllocation().SetBulkAssetAllocatedTotals(8, assets));
                assets.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteNonQuery("ALTER TABLE [tblDts] RENAME COLUMN [nRelatedBulkAssetAway] TO [nRelatedBulkAsset]");
                // Both failed calls left the totals from the last good run unchanged.
                Assert.Equal("8|2|10|1234.5000|123.4500|0", Values(assets.Records.GetRecord(8), totals));
            }
            finally
            {
                VNDataStore store = assets.DataStore(VNDataStore.DataStoreType.cenDat);
                // A table or column is renamed back only while the Away name still exists, so an
                // assert failure between the renames still leaves the schema as the other tests
                // need it.
                if (store.ExecuteScalar("SELECT COUNT(*) FROM information_schema.tables WHERE table_name='tblAssetPurchAway'").ToString() != "0")
                {
                    store.ExecuteNonQuery("RENAME TABLE [tblAssetPurchAway] TO [tblAssetPurch]");
                }
                if (store.ExecuteScalar("SELECT COUNT(*) FROM information_schema.columns WHERE column_name='nRelatedBulkAssetAway'").ToString() != "0")
                {
                    store.ExecuteNonQuery("ALTER TABLE [tblDts] RENAME COLUMN [nRelatedBulkAssetAway] TO [nRelatedBulkAsset]");
                }
                // Status 4 is asset 6's value in the sample data.
                assets.Records.GetRecord(6).UpdateField(Asset.DtsFields.Status.ID, 4);
                session.CloseSession();
            }
        }
    }
}
