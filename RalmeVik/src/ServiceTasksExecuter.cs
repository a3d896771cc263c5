/*
 * Runs one pass of the service's background work on each ExecuteAll call. A static flag turns away
 * a call that arrives while a pass is still running. Otherwise setup tasks run, a session is
 * opened from the service logon file, each task runs on that session in a fixed order, and the
 * session is closed. Many tasks are gated by ScheduledTask records through IsTimeToRun and
 * FinishRun. The Excel imports and the pending Google actions run on thread-pool tasks that open
 * their own sessions.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using MqCenCore;
using CyneZo;
using System.Data;
using MqHRITActionExec;
using System.Threading.Tasks;
using MqUtilsNET;
using RecordImporter;

namespace RalmeVik
{
    class ServiceTasksExecuter
    {
        #region Private members
        /// <summary>
        /// Expression-bodied, so Database.AuthenticationCode is read again on every access,
        /// including from the background tasks.
        /// </summary>
        private static string TRUSTED_SESSION_KEY => MqCenCore.Database.AuthenticationCode;
        /// <summary>
        /// Static, so every instance shares it. It is set at the start of a pass and cleared at its
        /// end or in the catch.
        /// </summary>
        private static bool _isRunning;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first pass always runs the health monitor.
        /// </summary>
        private static DateTime _lastRun_HealthMonitor = default(DateTime);
        #endregion

        #region Public methods
        /// <summary>
        /// Executes all tasks
        /// </summary>
        public void ExecuteAll()
        {
            MqCensusSessionCore session = null;
            try
            {
                // A call made while another pass is still inside this block only logs and returns.
                if (_isRunning == false)
                {
                    _isRunning = true;
                    

                    MqEventLog.LogInformation("Start ExecuteAll. Running Application Setup Tasks");
                    RunApplicationSetupTasks();

                    session = new MqCensusSessionCore();

                    // The logon user and session file come from the service logon info file, and
                    // each background task repeats these steps.
                    VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                    // If the session cannot be opened, every task is skipped, but the session is
                    // still closed and the flag cleared below.
                    if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, TRUSTED_SESSION_KEY))
                    {
                        // Example: with the last check 119 minutes ago the monitor is skipped; at
                        // 121 minutes it runs and the timestamp resets.
                        if (DateTime.Now.Subtract(_lastRun_HealthMonitor).TotalMinutes > 120)
                        {
                            MqEventLog.LogInformation("Running the VZ Health Monitor");
                            VIZORComputerHealthMonitor hm = new VIZORComputerHealthMonitor(session);
                            hm.ExecuteChecks();
                            _lastRun_HealthMonitor = DateTime.Now;
                        }

                        MqEventLog.LogInformation("Removing Expired Logon Tokens");
                        RemoveExpiredLogonTokens(session);

                        MqEventLog.LogInformation("Importing from JAMF");
                        ImportJAMF(session);

                        MqEventLog.LogInformation("Importing from PowerSchool");
                        ImportPowerSchoolUsers(session);

                        MqEventLog.LogInformation("Importing from OneRoster");
                        ImportOneRosterUsers(session);

                        MqEventLog.LogInformation("Importing users from Excel");
                        ImportExcelUsers();
                        MqEventLog.LogInformation("Importing assets from Excel");
                        ImportExcelAssets();

                        // Each connector is built from the session and does nothing unless its
                        // configuration item is enabled. Errors are logged inside, so the later
                        // steps still run.
                        MqEventLog.LogInformation("Running the SCCM Imports");
                        //SCCM imports scanning MECM database
                        BaseExtConnectorManager.ExecuteImportTasks<SCCMConnectorManager>(session);

                        MqEventLog.LogInformation("Running the Vector Discovery Imports");
                        //Vector scans imports
                        BaseExtConnectorManager.ExecuteImportTasks<VecDiscoveryConnectorManager>(session);

                        MqEventLog.LogInformation("Running the SolarWinds Imports");
                        //Solarwinds imports scanning solarwinds DB
                        BaseExtConnectorManager.ExecuteImportTasks<SolarWindsConnectorManager>(session);

                        MqEventLog.LogInformation("Running the Google Sync");
                        SyncGoogle(session);

                        MqEventLog.LogInformation("Running the Asset Maintenance Tasks");
                        AssetsMaintenance(session);

                        MqEventLog.LogInformation("Running Cross Project Tasks");
                        CrossProjectTasks(session);

                        //Autentication Helpers
                        MqEventLog.LogInformation("Refreshing Oauth2 Tokens");
                        RefreshOauth2Token(session);

                        MqEventLog.LogInformation("Running the Azure Sync");
                        SyncAzure(session);

                        MqEventLog.LogInformation("Importing Locations");
                        session.Locations.Import();

                        MqEventLog.LogInformation("Removing Sample Data");
                        RemoveSampleData(session);

                        // These two tasks are rebuilt on every pass from the ConfigurationItems
                        // project. SetEnabledFromInterval runs before ExecuteIfTimeToRun, which
                        // receives the method to call as a delegate.
                        VNProject prjConfigItems = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems);
                        ScheduledTask executeScanTask = new ScheduledTask(prjConfigItems, ConfigurationItem.RecordIDs.Vector_Network_Discovery);
                        executeScanTask.SetEnabledFromInterval();
                        executeScanTask.ExecuteIfTimeToRun(new ScheduledTask.ExecuteTask(ExecuteSWDisc));

                        ScheduledTask executeActionsTask = new ScheduledTask(prjConfigItems, ConfigurationItem.RecordIDs.Execute_Actions);
                        executeActionsTask.SetEnabledFromInterval();
                        executeActionsTask.ExecuteIfTimeToRun(new ScheduledTask.ExecuteTask(ExecuteActions));

                        MqEventLog.LogInformation("Auto Generating Web Views");
                        WebViewGenerator webViewGen = new WebViewGenerator(session);
                        webViewGen.GeneratePending();

                        MqEventLog.LogInformation("Running the User Maintenance Tasks");
                        UserMaintenanceTasks(session);
                    }
                    // Reached whether or not the session opened. The background tasks started
                    // above use their own sessions, so closing this one does not close theirs.
                    session.CloseSession();

                    _isRunning = false;
                    MqEventLog.LogInformation("End RalmeVik.ExecuteAll", MqEventLog.EventLogLevel.DebugDetail);
                }
                else
                {
                    MqEventLog.LogInformation("RalmeVik - Not running this time since it's already running", MqEventLog.EventLogLevel.DebugDetail);
                }
            }
            catch (Exception e)
            {
                // An exception from any step without its own catch lands here and skips the
                // remaining steps. The session is closed if it was created, and the flag is
                // cleared so the next call can start a pass.
                MqEventLog.LogError(e);
                session?.CloseSession();
                _isRunning = false;
            }
        }

        #endregion

        #region Private methods


        /// <summary>
        /// Loads the IDs of configuration items whose RefreshToken field is set and constructs an
        /// Oauth2 object for each. The object is not kept, so the work is whatever its constructor
        /// does. The method has no catch, so a failure here ends the pass.
        /// </summary>
        private void RefreshOauth2Token(MqCensusSessionCore session)
        {
            SQLStatementBuilder tm_sqlBuilder = new SQLStatementBuilder();
            tm_sqlBuilder.AddCondition_IsNotNull(ConfigurationItem.DtsFields.RefreshToken);
            int[] Ids = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records.GetIDs(tm_sqlBuilder);
            if (Ids != null && Ids.Length > 0)
            {
                foreach (int id in Ids)
                {
                    new Oauth2(id, session);
                }
            }
        }

        /// <summary>
        /// Runs before the session is opened; a failure is logged and the pass goes on.
        /// </summary>
        private void RunApplicationSetupTasks()
        {
            try
            {
                ApplicationSetup setup = new ApplicationSetup();
                SetupParams setupParams = new SetupParams();
                setupParams.ExecutedFromDailyTask = true;
                setup.Setup(setupParams);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Failures are logged so that the later imports still run.
        /// </summary>
        private void ImportPowerSchoolUsers(MqCensusSessionCore session)
        {
            try
            {
                PowerSchoolConnector pwsConn = new PowerSchoolConnector();
                pwsConn.ImportUsers(session);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void ImportOneRosterUsers(MqCensusSessionCore session)
        {
            try
            {
                OneRosterConnector orConn = new OneRosterConnector();
                orConn.ImportUsers(session);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Starts the import on a thread-pool task and returns at once without waiting. The task
        /// opens its own session because the caller's session is closed at the end of the pass.
        /// </summary>
        private void ImportExcelUsers()
        {
            try
            {
                Task.Run(()=>
                {
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, TRUSTED_SESSION_KEY))
                    {
                        ExcelImporter excelConn = new ExcelImporter(session);
                        excelConn.ImportUsers("");
                    }
                    session.CloseSession();
                });
               
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Same pattern as ImportExcelUsers, calling ImportAssets instead.
        /// </summary>
        private void ImportExcelAssets()
        {
            try
            {
                Task.Run(() =>
                {
                    MqCensusSessionCore session = new MqCensusSessionCore();
                    VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, TRUSTED_SESSION_KEY))
                    {
                        ExcelImporter excelConn = new ExcelImporter(session);
                        excelConn.ImportAssets(false, "");
                    }
                    session.CloseSession();
                });

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void ImportJAMF(MqCensusSessionCore session)
        {
            try
            {
                JAMFImporter jamfConnector = new JAMFImporter(session);
                if(jamfConnector.IsEnabled)
                {
                    jamfConnector.SyncAll();
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Runs Sync on the calling thread, then starts a background task that executes the pending
        /// GoogleWorkpace actions. The pass does not wait for that task.
        /// </summary>
        private void SyncGoogle(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    GoogleConnectorManager gCon = new GoogleConnectorManager(session);
                    if (gCon.IsEnabled)
                    {
                        gCon.Sync();
                        // Asynchronously Execute Actions
                        Task.Run(() =>
                        {
                            // A separate session is opened because this task may still be running
                            // after ExecuteAll has closed its own session.
                            MqCensusSessionCore thrdSession = new MqCensusSessionCore();

                            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                            if (thrdSession.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, TRUSTED_SESSION_KEY))
                            {
                                VIZORWebAPIClient client = new VIZORWebAPIClient(thrdSession, "");
                                client.ExecutePendingActions(VIZORWebAPIClient.Service.GoogleWorkpace);
                            }
                            thrdSession.CloseSession();
                        });
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Builds an AzureImporter from the session and syncs. Errors are logged, so the later
        /// steps still run.
        /// </summary>
        private void SyncAzure(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    RecordImporter.AzureImporter azImport = new RecordImporter.AzureImporter(session);
                    azImport.Sync();
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Has one step, CreateMoneyTransactions, which logs its own errors.
        /// </summary>
        private void CrossProjectTasks(MqCensusSessionCore session)
        {
            CreateMoneyTransactions(session);
        }

        /// <summary>
        /// Check Invoice readings, if it is the time to run, create the money transactions for each reading 
        /// and generates an approval process for those money transactions.
        /// </summary>
        /// <param name="session">Active Census Session</param>
        private void CreateMoneyTransactions(MqCensusSessionCore session)
        {
            try
            {
                if (session != null)
                {
                    MoneyTransactionMonitor moneyTransactionMonitor = new MoneyTransactionMonitor();
                    moneyTransactionMonitor.Process(session);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// The steps run in this order: asset type cost, installation reconciliation, warranty
        /// update, depreciation when its schedule is due, then organizational unit tasks. Only
        /// ReconcileInstallations catches its own errors, so an exception from any other step skips
        /// the rest and ends the pass.
        /// </summary>
        private void AssetsMaintenance(MqCensusSessionCore session)
        {
            AssetMaintenance assetMaint = new AssetMaintenance(session);
            assetMaint.SetAssetTypeCost();
            ReconcileInstallations(session);
            WarrantyInfoUpdater warrantyUpdater = new WarrantyInfoUpdater(session.Projects.Get(VNProject.ProjTemplate.IT_Assets));
            warrantyUpdater.Update();
            //Depreciation calculator
            ScheduledTask recCalcDep = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.Depreciation_Calculator);
            // FinishRun is called only after Calculate returns, so a failed calculation leaves the
            // task due on the next pass.
            if (recCalcDep.IsTimeToRun())
            {
                DepreciationCalculator depCalc = new DepreciationCalculator(session);
                depCalc.Calculate();
                recCalcDep.FinishRun();
            }
            OrganizationalUnitCollection orgUnitCollection = new OrganizationalUnitCollection(session);
            orgUnitCollection.ExecuteAssetMaintenanceTasks();
        }

        /// <summary>
        /// KPIs are updated only for the Enterprice edition or when the K12Edition option is
        /// present.
        /// </summary>
        private void UserMaintenanceTasks(MqCensusSessionCore session)
        {
            Users_Change_Status_To(session);
            if (session.Edition.Edition == VIZOREdition.EditionEnum.Enterprice ||
                session.Edition.Options.Contains((int)VIZOREdition.Option.K12Edition))
            {
                session.Organizations.UpdateKPIs();
            }
        }


        /// <summary>
        /// When the schedule is due, passes imported user accounts that have an ExternalID and no
        /// ExternalID_PowerSchool to SetUserNotSeenRecently, along with the configured day count
        /// and target state.
        /// </summary>
        private void Users_Change_Status_To(MqCensusSessionCore session)
        {
            ScheduledTask recTask = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.Change_the_Status_of_the_User_Not_Seen_Since);
            if (recTask.IsTimeToRun())
            {
                try
                {
                    MqEventLog.LogInformation("Checking User accounts not seen recently", MqEventLog.EventLogLevel.DebugInfo);
                    VNProject prjUsers = session.OpenProject(VNProject.ProjTemplate.UserAccounts);
                    int daysNotSeenSince = MqUtilsNET.MqCenUtils.IfNullL(session.Settings.GetSettingValue(ConfigurationItemManager.Setting.UserAccount_UsersNotSeentSinceAlertDays));
                    // The target state comes from the same configuration item record that holds
                    // this schedule.
                    UserAccount.State newState = (UserAccount.State)session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records.GetRecord((int)ConfigurationItem.RecordIDs.Change_the_Status_of_the_User_Not_Seen_Since, false).GetFieldValueL(ConfigurationItem.DtsFields.Change_the_Status_of_the_User_to);
                    // A day count of 0 or a state of 0 skips the update, but FinishRun still runs.
                    if (daysNotSeenSince > 0 && newState > 0)
                    {
                        SQLStatementBuilder tm_sqlBuilder = new SQLStatementBuilder();
                        tm_sqlBuilder.AddCondition_IsNotNull(UserAccount.DtsFields.Last_Imported_Date);
                        tm_sqlBuilder.AddCondition_IsNotNull(UserAccount.DtsFields.ExternalID);
                        tm_sqlBuilder.AddCondition_IsNull(UserAccount.DtsFields.ExternalID_PowerSchool);
                        // Only four columns are fetched, and each row is passed on with the day
                        // count and target state.
                        DataTable dtbl = session.Projects.Get(VNProject.ProjTemplate.UserAccounts).Records
                            .Get(tm_sqlBuilder.WhereCondition, UserAccount.DtsFields.ID.Name, UserAccount.DtsFields.Last_Imported_Date.Name,
                                                      UserAccount.DtsFields.Needs_Attention_Not_Seen_Recently.Name, UserAccount.DtsFields.State.Name);
                        if (dtbl != null)
                        {
                            foreach (DataRow row in dtbl.Rows)
                            {
                                UsersSetupData.SetUserNotSeenRecently(prjUsers, row, daysNotSeenSince, newState);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MqEventLog.LogError(e);
                }
                // Outside the try, so the run is recorded even when the check above throws.
                recTask.FinishRun();
            }

        }

        /// <summary>
        /// Returns true both when the reconciliation ran and when it was not due. It returns false
        /// only when an exception was caught and logged.
        /// </summary>
        public bool ReconcileInstallations(MqCensusSessionCore session)
        {
            try
            {
                ScheduledTask recImp = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.Assets_Inventory);
                if (recImp.IsTimeToRun())
                {
                    session.OpenProject(VNProject.ProjTemplate.Installations);
                    // Restricts reconciliation to installations whose Asset_Type field is set.
                    string s_Where_SWInstallationsL = " [" + SWInstallation.DtsFields.Asset_Type.Name + "] IS NOT NULL ";
                    SWInstallationsCollection swiColl = new SWInstallationsCollection(session, false);
                    swiColl.ReconcileWithAssetInstances(s_Where_SWInstallationsL);
                    MqEventLog.LogInformation("ReconcileInstallations, Finished reconciling installations vs software asset instance allocations.");
                    recImp.FinishRun();
                }
                else
                {
                    MqEventLog.LogInformation("ReconcileInstallations: it is not time to run.");
                }
                return true;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }



        /// <summary>
        /// Launches MqSWDisc.exe from this assembly's folder at below-normal priority unless CPU
        /// usage is above 60 percent.
        /// </summary>
        private bool ExecuteSWDisc(MqCensusSessionCore session)
        {
            // Example: at 60 percent the program launches; at 61 percent a warning is logged
            // instead. True is returned either way.
            if (LocalComputer.GetCPUUsagePercentage() <= 60)
            {
                MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteSWDisc, Launching executeable.");
                VNProcess process = new VNProcess();
                process.RunCommand(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "MqSWDisc.exe"),
                                    "", false, true, 0, System.Diagnostics.ProcessPriorityClass.BelowNormal);
            }
            else
            {
                MqEventLog.LogWarning("Not running SWDisc now because CPU usage is >60%");
            }
            return true;
        }



        /// <summary>
        /// Returns true once ExecuteActions has returned.
        /// </summary>
        private bool ExecuteActions(MqCensusSessionCore session)
        {
            MqEventLog.LogInformation("ServiceTasksExecuter.ExecuteActions, Starting.");
            MqHRITActionExec.MqHRITActionExec actionExec = new MqHRITActionExec.MqHRITActionExec();
            actionExec.ExecuteActions(session);
            return true;
        }


        /// <summary>
        /// Gated by RunNow rather than IsTimeToRun, and FinishRun follows only a completed removal.
        /// </summary>
        private void RemoveSampleData(MqCensusSessionCore session)
        {
            //Remove samples on start up
            ScheduledTask rec_remove_sample = session.Settings.GetScheduledTask(ConfigurationItem.RecordIDs.Remove_sample_data_on_start_up);
            if (rec_remove_sample.RunNow)
            {
                SampleData sampleData = new SampleData(session);
                sampleData.Remove();
                rec_remove_sample.FinishRun();
            }
        }

        /// <summary>
        /// Removes the logon of every view session whose dExpiration is set and earlier than now.
        /// Errors are logged.
        /// </summary>
        private void RemoveExpiredLogonTokens(MqCensusSessionCore session)
        {
            try
            {
                ViewSessionMgr viewSessionMgr = new ViewSessionMgr(session);
                SQLStatementBuilder tm_sqlBuilder = new SQLStatementBuilder();
                tm_sqlBuilder.AddLTCondition("dExpiration", DateTime.Now);
                tm_sqlBuilder.AddCondition_IsNotNull("dExpiration");
                foreach (ViewSession viewSession in viewSessionMgr.Load(tm_sqlBuilder.WhereCondition))
                {
                    viewSession.Logon.Remove();
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        #endregion

    }
}
