/*
 * Runs one pass of the HR/IT action workflow for a session. ExecuteActions first queues
 * deprovisioning for employees whose jobs have ended, then handles expired assets and pending
 * asset requests. It then loads the action collection, refreshes actions that are executing, and
 * starts waiting actions whose predecessor has terminated. It ends by moving fixed-usage resources
 * to provisioned or deprovisioned once their linked actions have all terminated. COM callers can
 * also queue actions through the AddActionsToBeExecuted entry points, which wrap the COM data
 * stores and app object in VN and session types. Most methods catch and log their own exceptions,
 * so a failed step returns false, null or nothing to its caller.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using MqCenInt;
using MqCenCore;
using CyneZo;

namespace MqHRITActionExec
{
	[ComVisible(true)]
	public class MqHRITActionExec: MqCenCore.IMqHRITActionExec
	{
      const string ACTIONS_PROJECT_NAME = "Actions";
      const int USERS_PROJECT_ID = 8;
      /// <summary>
      /// Used both as the project ID passed to Projects.Exists and, cast to ProjTemplate, to fetch
      /// the resource project that assets are built from.
      /// </summary>
      const int RESOURCE_PROJECT_ID = 15;

      public void PerformActions(MqCenX20.CMqProject actionsMqProject, MqCenX20.IMqCenApp cenApp)
      {
      }

      /// <summary>
      /// Hidden from COM because it takes the managed session type. The termination and asset steps
      /// run before the action collection is loaded, so UpdateActiveActions and StartNextActions
      /// work on a collection read after those steps.
      /// </summary>
      [ComVisible(false)]
      public void ExecuteActions(MqCenCore.MqCensusSessionCore session)
      {
        try
        {
          MqUtilsNET.MqEventLog.LogInformation("ExecuteActions, Start");

          VNProject actionsProject = session.Projects.Get(VNProject.ProjTemplate.Action);
          MqActionCol actionColl = new MqActionCol();

          // Arguments map as follows: resources come from the action project's cenAssetsDat store,
          // actions from its cenDat store, and users from the session's cenUsr store.
          CheckForNewlyTerminatedEmployees(actionsProject.DataStore(VNDataStore.DataStoreType.cenAssetsDat), actionsProject.DataStore(VNDataStore.DataStoreType.cenDat),
              session.DataStore(VNDataStore.DataStoreType.cenUsr), session);

          ExpiredAssets expAssetMgr = new ExpiredAssets();
          expAssetMgr.TriggerActions(session);

          MqUtilsNET.MqEventLog.LogInformation("Call Handle Action Request Assets");

          VNAssetMgr assetMgr = new VNAssetMgr();
          assetMgr.HandlePendingRequests(session);

          MqUtilsNET.MqEventLog.LogInformation("Call Load of Actions");
          actionColl.Load("", actionsProject.DataStore(VNDataStore.DataStoreType.cenDat), actionsProject.DataStore(VNDataStore.DataStoreType.cenUsr));

          MqUtilsNET.MqEventLog.LogInformation("Call Update Active Actions");
          // Executing actions are updated before any new ones are started, so the start checks run
          // after the update handlers have had their turn.
          UpdateActiveActions(actionColl, actionsProject.DataStore(VNDataStore.DataStoreType.cenDat), actionsProject, session);

          MqUtilsNET.MqEventLog.LogInformation("Call Start Next Actions");
          StartNextActions(session, actionColl, actionsProject.DataStore(VNDataStore.DataStoreType.cenDat), actionsProject);

          MqUtilsNET.MqEventLog.LogInformation("Call Set Assets Provisioned Status");
          // An empID of 0 adds no employee filter, so every matching resource in the store is
          // considered.
          SetResourceProvisionedStatus(session, actionsProject.DataStore(VNDataStore.DataStoreType.cenAssetsDat), actionsProject.DataStore(VNDataStore.DataStoreType.cenDat),
              actionEventType.provisioning, 0);
          MqUtilsNET.MqEventLog.LogInformation("Call Set Assets De-provisioned Status");
          SetResourceProvisionedStatus(session, actionsProject.DataStore(VNDataStore.DataStoreType.cenAssetsDat), actionsProject.DataStore(VNDataStore.DataStoreType.cenDat),
              actionEventType.deprovisioning, 0);

          MqUtilsNET.MqEventLog.LogInformation("ExecuteActions End");
        }
        catch (Exception ex)
        {
          // Only exceptions not caught inside the called steps reach this point, and the remaining
          // steps of the pass are then skipped.
          MqUtilsNET.MqEventLog.LogError(ex);
        }
      }

      /// <summary>
      /// COM entry point. When either store is null, nothing is queued. Otherwise the stores are
      /// wrapped and a new session is built from cenApp for the private overload.
      /// </summary>
      [ComVisible(true)]
      public void AddActionsToBeExecuted(MqDBTools404.CMqDataStore resourcesDat, MqDBTools404.CMqDataStore actionsDat, int employeeID,
          actionEventType type, MqCenX20.IMqCenApp cenApp)
      {
        try
        {
          MqUtilsNET.MqEventLog.LogInformation("In AddActionsToBeExecuted");

          if (resourcesDat != null && actionsDat != null)
          {
            VNDataStore resDat = new VNDataStore(resourcesDat);
            VNDataStore actionDat = new VNDataStore(actionsDat);
            MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore(cenApp);

            AddActionsToBeExecuted(resDat, actionDat, employeeID, type, session);
          }
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
        }
      }

      /// <summary>
      /// Looks up the action records in tblDts that match both the event type and the employee,
      /// then queues their IDs for execution. A null ID array from GetActionIDs queues nothing.
      /// </summary>
      private void AddActionsToBeExecuted(VNDataStore resourcesDat, VNDataStore actionsDat, int employeeID,
          actionEventType type, MqCenCore.MqCensusSessionCore session)
      {
        try
        {
          MqUtilsNET.MqEventLog.LogInformation("In AddActionsToBeExecuted");
          if (resourcesDat != null && actionsDat != null)
          {
            int[] actionIDs = GetActionIDs(employeeID, type, actionsDat);
            // The null-coalescing keeps the log line valid and shows an empty list when the lookup
            // failed.
            MqUtilsNET.MqEventLog.LogInformation("actionIDs=" + string.Join(",", actionIDs ?? new int[0]));

            if (actionIDs != null)
            {
              ExecutableActions executableActions = new ExecutableActions(session);
              executableActions.AddToBeExecuted(actionIDs);
            }
          }
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
        }
      }

    /// <summary>
    /// COM entry point that queues actions by resource and status rather than by employee, using a
    /// session built from cenApp.
    /// </summary>
    [ComVisible(true)]
    public void AddActionsToBeExecutedByResource(MqDBTools404.CMqDataStore resourcesDat, MqDBTools404.CMqDataStore actionsDat, int resourceID,
        int resourceStatus, actionEventType type, MqCenX20.IMqCenApp cenApp)
    {
      try
      {
        MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore(cenApp);

        ExecutableActions executableActions = new ExecutableActions(session);
        executableActions.AddToBeExecuted(resourceID, resourceStatus, type);

      }
      catch (Exception ex)
      {
        MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
      }
    }

      /// <summary>
      /// First marks ended jobs as terminated. Then, for each terminated job row whose end moment
      /// has passed, it either deprovisions only that job's resources, when the employee still has
      /// other active jobs, or queues all deprovisioning actions and terminates the user account.
      /// Finally it updates that employee's resource statuses.
      /// </summary>
      private void CheckForNewlyTerminatedEmployees(VNDataStore resourcesDat, VNDataStore actionsDat, VNDataStore usersDB, MqCenCore.MqCensusSessionCore session)
      {
        try
        {
          MqUtilsNET.MqEventLog.LogInformation("In CheckForNewlyTerminatedEmployees");

          // Must run before the query below, because that query selects rows by the terminated
          // status this call writes.
          SetStatusForTerminatedEmployeeJobs(session, usersDB);

          DataSet dataSet = GetRecentlyTerminatedEmployees(usersDB, session);
          if (dataSet != null)
          {
            foreach (DataRow dataRow in dataSet.Tables[0].Rows)
            {
              DateTime endDateTime = MqUtilsNET.MqCenUtils.MergeDateAndTime(VNDataRow.GetD(dataRow, "End_Date"), VNDataRow.GetD(dataRow, "End_Time"));
              // Negative or zero differences are skipped. For example, an end moment one second
              // ahead of now gives TotalSeconds of -1, so the row waits for a later pass.
              TimeSpan totalDiff = DateTime.Now.Subtract(endDateTime);
              if (totalDiff.TotalSeconds > 0)
              {
                int empID = VNDataRow.GetL(dataRow, "nID");
                // When another job is still active, the account stays open and only the roles not
                // shared with the remaining jobs lose their resources.
                if (EmployeeHasActiveJobs(empID, usersDB, session))
                {
                  int empJob = VNDataRow.GetL(dataRow, "Job_Position");
                  // Resources linked through the job position itself are always deprovisioned,
                  // whatever the other jobs are.
                  TerminateJobResources(resourcesDat, actionsDat, empID, empJob, session);

                  string[] jobFields = new string[] { "Job_Title", "Department", "Unit" };

                  // Walks indices 0 to 2, checking title, department and unit as separate roles.
                  for (int i = jobFields.GetLowerBound(0); i <= jobFields.GetUpperBound(0); i++)
                  {
                    int roleID = VNDataRow.GetL(dataRow, jobFields[i]);
                    // A role shared with another non-terminated job keeps its resources. For
                    // example, the same Department ID on a second active job skips deprovisioning
                    // for that department.
                    if (!EmployeeHasOtherJobsSameRole(empID, roleID, jobFields[i], usersDB, session))
                    {
                      TerminateJobResources(resourcesDat, actionsDat, empID, roleID, session);
                    }
                  }
                }
                else
                {
                  //add actions to be deprovisioned
                  AddActionsToBeExecuted(resourcesDat, actionsDat, empID, actionEventType.deprovisioning, session);
                    
                  //set user to terminated
                  MqCenCore.UserAccount account = new MqCenCore.UserAccount(session, empID);
                  account.Terminate();
                }

                // Runs per employee, in addition to the unfiltered run at the end of
                // ExecuteActions, so this employee's resources are updated right after their
                // actions are queued.
                SetResourceProvisionedStatus(session, resourcesDat, actionsDat, actionEventType.deprovisioning, empID);
              }
            }
          }
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
        }
      }

      /// <summary>
      /// Finds job rows whose end date and time are already past and whose status is not yet
      /// terminated, then writes the terminated status to them through the users project. Returns
      /// true even when the date formats to empty and nothing is updated, and false only on an
      /// exception.
      /// </summary>
      private bool SetStatusForTerminatedEmployeeJobs(MqCenCore.MqCensusSessionCore session, VNDataStore usersDB)
      {
        try
        {
          MqUtilsNET.MqEventLog.LogInformation("In SetStatusForTerminatedEmployeeJobs");

          MqCenInt.IMqSQLWhereHelper sqlHelper = new MqSQL10.CMqSQLWhereHelper();
          // Date and time are formatted separately as provider-specific SQL literals, because
          // End_Date and End_Time are stored in separate columns.
          string dTS = sqlHelper.FormatValue(DateTime.Now.ToString(), (int)MqCenInt.MqType.DbDate, usersDB.ProviderType, false);
          string tS = sqlHelper.FormatValue(DateTime.Now.ToString(), (int)MqCenInt.MqType.DbTime, usersDB.ProviderType, false);

          string jobTable = GetJobTable(session);

          // An empty formatted date skips both the query and the update.
          if (dTS != "")
          {
            // A row qualifies when its end day is earlier than today, or it ends today at an
            // earlier time. A NULL status counts as not terminated.
            string sql = "SELECT [nID] FROM [" + jobTable + "] WHERE ([End_Date] < " + dTS + " OR ([End_Date] = " + dTS + " AND [End_Time] < " + tS
                + ")) AND ([Employment_Status] <> " + (int)UserAccount.EmploymentStatus.Terminated + " OR [Employment_Status] IS NULL)";

            MqUtilsNET.MqEventLog.LogInformation("sql=" + sql);
            int[] ids = usersDB.Execute_GetIDs(sql);

            MqCenCore.FieldValueCollection fieldValueColl = new MqCenCore.FieldValueCollection(session.Projects.GetUsersProject());
            fieldValueColl.Add(MqCenCore.UserAccount.DtsFields.Status, (int)UserAccount.EmploymentStatus.Terminated);

            // The update goes through the project's Records rather than raw SQL on usersDB, using
            // the IDs just selected.
            session.Projects.GetUsersProject().Records.Update(ids, fieldValueColl);
            }
          return true;
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
          return false;
        }
      }

      /// <summary>
      /// Returns every job row with terminated status, not only those marked in this pass, or null
      /// on error. The table depends on the multiple-jobs setting.
      /// </summary>
      private DataSet GetRecentlyTerminatedEmployees(VNDataStore usersDB, MqCenCore.MqCensusSessionCore session)
      {
        try
        {
          string jobTable = GetJobTable(session);
          string sql = "SELECT [nID], [Job_Position], [Job_Title], [Department], [Unit], [End_Date], [End_Time] FROM [" + jobTable + "] WHERE [Employment_Status]=" + (int)UserAccount.EmploymentStatus.Terminated;
          return usersDB.ExecuteQuery(sql);
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
          return null;
        }
      }

      /// <summary>
      /// Returns null when the query throws. Callers treat null as no actions.
      /// </summary>
      private int[] GetActionIDs(int employeeID, actionEventType type, VNDataStore actionsDat)
      {
        int[] actionIDs = null;
        try
        {
          MqUtilsNET.MqEventLog.LogInformation("In GetActionIDs for " + employeeID);
          string sql = "SELECT [nID] FROM [tblDts] WHERE [Event_Type]=" + (int)type + " AND [Employee_ID] = " + employeeID;
          MqUtilsNET.MqEventLog.LogInformation("sql=" + sql);
          actionIDs = actionsDat.Execute_GetIDs(sql);
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
        }

        return actionIDs;
      }

      /// <summary>
      /// Only actions in the Executing state are refreshed. Command and MailMessage need no update,
      /// ticket actions are refreshed only once a ticket ID exists, and Manual and RequestApproval
      /// always go to their handlers.
      /// </summary>
      private void UpdateActiveActions(MqActionCol actions, VNDataStore actionsDB, VNProject project, MqCenCore.MqCensusSessionCore session)
      {
        try
        {
          MqUtilsNET.MqEventLog.LogInformation("In UpdateActiveActions");

          foreach (MqCenCore.VNAction action in actions)
          {
            if (action.ExecStatus == MqCenCore.VNAction.ExecutionStatus.Executing)
            {
              switch (action.ActionType)
              {
                case MqCenCore.VNAction.ActionTypeEnum.Command:
                  break;
                case MqCenCore.VNAction.ActionTypeEnum.MailMessage:
                  break;
                case MqCenCore.VNAction.ActionTypeEnum.HelpDeskTicket:
                  if(action.TicketID > 0)
                      {
                        MqHDTicket helpDeskTicket = new MqHDTicket();
                        helpDeskTicket.HandleUpdateHelpDeskTicket(action, project);
                      }
                  break;

                case MqCenCore.VNAction.ActionTypeEnum.ChangeMgmtTicket:
                  if (action.TicketID > 0)
                      {
                        MqCMTicket changeMgmtTicket = new MqCMTicket();
                        changeMgmtTicket.HandleUpdateChangeMgmtTicket(action, project);
                      }
                  break;
                case MqCenCore.VNAction.ActionTypeEnum.Manual:
                  MqManual manual = new MqManual();
                  manual.HandleActionUpdated(action, actionsDB, project);
                  break;
                case MqCenCore.VNAction.ActionTypeEnum.RequestApproval:
                  MqApproval approval = new MqApproval();
                  // The project is passed by reference, so the approval handler can replace the
                  // caller's project object.
                  approval.HandleApprovalUpdated(action, actionsDB, ref project, session);
                  break;
              }
            }
          }
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
        }


      }

      private bool StartNextActions(MqCenCore.MqCensusSessionCore session, MqActionCol actions, VNDataStore actionsDB, VNProject project)
      {
        try
        {
          // A setting value of 0 is treated as unset and falls back to Full mode.
          ExecutableActions.ExecuteMode execMode = (ExecutableActions.ExecuteMode)session.Settings.GetSettingValueL(MqCenCore.ConfigurationItemManager.Setting.ActionExecuteMode);
          if (execMode == 0)
          {
            execMode = ExecutableActions.ExecuteMode.Full;
          }
              
          foreach (MqCenCore.VNAction action in actions)
          {
            if (action != null)
            {
                  // A root action, one with PrevAction 0, starts when it is Waiting and its
                  // earliest start date has been reached.
                  if ((action.PrevAction == 0) && (action.ExecStatus == MqCenCore.VNAction.ExecutionStatus.Waiting) && (action.EarliestStartDate <= DateTime.Now))
                  {
                    StartAction(session.CenSessionApp, action, actionsDB.MQDataStore, project, execMode);
                  }
                  else
                  {
                    // A chained action starts only when its predecessor is in the same collection
                    // and has terminated. For example, an action with PrevAction 5 stays waiting
                    // while action 5 is Executing, or when action 5 is absent from the collection.
                    if ((action.ExecStatus == MqCenCore.VNAction.ExecutionStatus.Waiting) && actions.Exists(action.PrevAction) && (actions.Item(action.PrevAction).ExecStatus == MqCenCore.VNAction.ExecutionStatus.Terminated)
                        && action.EarliestStartDate <= DateTime.Now)
                    {
                      StartAction(session.CenSessionApp, action, actionsDB.MQDataStore, project, execMode);
                    }
                  }
            }
          }
          return true;
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
          return false;
        }
      }

      /// <summary>
      /// Dispatches one action to the handler for its type and returns that handler's result.
      /// Returns false for a ticket action that already has a ticket, for types with no case here,
      /// or on an exception.
      /// </summary>
      private bool StartAction(MqCenX20.IMqCenApp cenApp, MqCenCore.VNAction actTemp, MqDBTools404.CMqDataStore actionsDB, VNProject project, ExecutableActions.ExecuteMode execMode)
      {
        try
        {
          bool b = false;

          MqUtilsNET.MqEventLog.LogInformation("Action #" + actTemp.ID + " (Type " + actTemp.ActionType + ")");
          switch (actTemp.ActionType)
          {
            case MqCenCore.VNAction.ActionTypeEnum.HelpDeskTicket:
              // A ticket is only created when none exists yet. Later passes refresh it through
              // UpdateActiveActions instead.
              if (actTemp.TicketID <= 0)
              {
                MqHDTicket helpDeskTicket = new MqHDTicket();
                b = helpDeskTicket.HandleCreateHelpDeskTicket(actTemp, project, execMode);
              }
              break;
            case MqCenCore.VNAction.ActionTypeEnum.ChangeMgmtTicket:
              if (actTemp.TicketID <= 0)
              {
                MqCMTicket changeMgmtTicket = new MqCMTicket();
                b = changeMgmtTicket.HandleCreateChangeMgmtTicket(actTemp, project, execMode);
              }
              break;
            case MqCenCore.VNAction.ActionTypeEnum.Command:
              MqCommand command = new MqCommand();
              b = command.HandleRunCommand(cenApp, project.MqProject, actTemp, actionsDB, execMode);
              break;
            case MqCenCore.VNAction.ActionTypeEnum.MailMessage:
              MqEmail email = new MqEmail();
              b = email.HandleSendEmail(cenApp, project.MqProject, actTemp, actionsDB, execMode);
              break;
            case MqCenCore.VNAction.ActionTypeEnum.Manual:
              MqManual manual = new MqManual();
              b = manual.HandleStartManualAction(cenApp, actTemp, actionsDB, project.MqProject, execMode);
              break;
            case MqCenCore.VNAction.ActionTypeEnum.RequestApproval:
              MqApproval approval = new MqApproval();
              b = approval.HandleStartApprovalAction(cenApp, actTemp, actionsDB, project.MqProject, execMode);
              break;
            case MqCenCore.VNAction.ActionTypeEnum.ActiveDirectory:
              MqActiveDirectory ad = new MqActiveDirectory();
              b = ad.HandleADTask(cenApp, project.MqProject, actTemp, actionsDB, execMode);
              break;
          }

          return b;
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
          return false;
        }

      }

      /// <summary>
      /// Selects fixed-usage, summary-visible resources in the starting state for the given event
      /// type, then sets each to the target status. A resource with no linked actions is set
      /// directly; otherwise every defined action for the asset must have terminated first.
      /// </summary>
      private bool SetResourceProvisionedStatus(MqCenCore.MqCensusSessionCore session, VNDataStore resDatDB, VNDataStore actDatDB, actionEventType type, int empID)
      {
        try
        {
          MqUtilsNET.MqEventLog.LogInformation("In SetResourceProvisionedStatus, type=" + type);
          int resourceStatus = (int)MqCenCore.Resource.Status.Provisioned;
          // In provisioning mode a resource qualifies when its status is NULL or is none of
          // Provisioned, DeProvisioned or DeProvisioning.
          string statusSQLTest = "(([Status] NOT IN (" + resourceStatus + ", " + (int)MqCenCore.Resource.Status.DeProvisioned + ", "
              + (int)MqCenCore.Resource.Status.DeProvisioning + ")) OR [Status] IS NULL)";

          // In deprovisioning mode only resources currently in DeProvisioning qualify, and they
          // move to DeProvisioned.
          if (type == actionEventType.deprovisioning)
          {
            resourceStatus = (int)MqCenCore.Resource.Status.DeProvisioned;
            statusSQLTest = "([Status]=" + ((int)MqCenCore.Resource.Status.DeProvisioning).ToString() + ")";
          }

          // The left joins yield one row per combination of resource, linked action and linked
          // employee. A resource with two linked actions is therefore processed twice, and a
          // resource with no action gets a NULL nActID.
          string sql = "SELECT [tblDts].[nID], [tblActRes].[nActID], [tblEmpRes].[nEmpID] FROM (([tblDts] LEFT JOIN [tblActRes] ON [tblDts].[nID] = [tblActRes].[nResID]) LEFT" +
                    " JOIN [tblEmpRes] ON [tblDts].[nID] = [tblEmpRes].[nResID]) WHERE ((" + statusSQLTest +") AND [nUsageType] = "+(int)MqCenCore.RoleResource.UsageType.Fixed+" AND [tShowInSummary]='-1')";

          if (empID > 0)
          {
            sql += " AND [tblEmpRes].[nEmpID]=" + empID;
          }

          MqUtilsNET.MqEventLog.LogInformation("sql=" + sql);

          DataSet dataSet = resDatDB.ExecuteQuery(sql);

          // Nothing is changed when the query fails, returns no rows, or the resource project does
          // not exist in the session.
          if (dataSet != null && dataSet.Tables[0].Rows.Count > 0 && session.Projects.Exists(RESOURCE_PROJECT_ID))
          {
            foreach (DataRow dataRow in dataSet.Tables[0].Rows)
            {
              int resourceID = VNDataRow.GetL(dataRow, "nID");
              int empIDForRow = VNDataRow.GetL(dataRow, "nEmpID");

              MqApproval approval = new MqApproval();
              // Provisioning also waits until every hiring approval for the row's employee is
              // complete. Deprovisioning skips that check.
              if (type != actionEventType.provisioning || approval.AllHiringApprovalActionsAreComplete(empIDForRow, actDatDB))
              {
                MqCenCore.Asset asset = new MqCenCore.Asset(session.Projects.Get((VNProject.ProjTemplate)RESOURCE_PROJECT_ID), resourceID);

                if (dataRow["nActID"] == null || dataRow["nActID"] == DBNull.Value)
                {
                  MqUtilsNET.MqEventLog.LogInformation("No actions for asset id:" + resourceID);
                  asset.SetProvisioningStatus(resourceStatus);
                }
                else
                {
                  MqUtilsNET.MqEventLog.LogInformation("There are actions for asset id:" + resourceID);
                  if (ActionsAreTerminatedForResource(resourceID, actDatDB, 0, session))
                  {
                    MqUtilsNET.MqEventLog.LogInformation("All actions for " + resourceID + " are terminated");
                    asset.SetProvisioningStatus(resourceStatus);
                  }
                }
              }
            }
          }
          return true;
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
          return false;
        }
      }

      /// <summary>
      /// Counts execution records for the asset's defined actions that are not yet terminated, and
      /// returns true when that count is zero. An empty ID list also yields true, while a null ID
      /// array or an exception yields false.
      /// </summary>
      private bool ActionsAreTerminatedForResource(int resourceID, VNDataStore actionsDat, int resourceStatus, MqCenCore.MqCensusSessionCore session)
      {
        string sql = "";
        try
        {
          bool b = false;
          MqCenCore.Asset asset = new MqCenCore.Asset(session.Projects.Get((VNProject.ProjTemplate)RESOURCE_PROJECT_ID), resourceID);
          int[] actionIDs = asset.GetDefinedActionIDs(resourceStatus);
          if (actionIDs != null)
          {
            string actionIDStr = string.Join(",", actionIDs);
            MqUtilsNET.MqEventLog.LogInformation("actionIDs for " + resourceID + "=" + actionIDStr);

            if (actionIDStr != "")
            {
              sql = "SELECT Count([nActionID]) FROM [tblActionExec] WHERE [nActionID] IN(" + actionIDStr + ") AND [nStatus]<>"
                  +(int)MqCenCore.VNAction.ExecutionStatus.Terminated;
              b = MqUtilsNET.MqCenUtils.IfNullL(actionsDat.ExecuteScalar(sql)) == 0;
            }
            else
            {
              b = true;
            }
          }
          return b;
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError("SQL:" + sql);
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
          return false;
        }
      }

      /// <summary>
      /// Any job row for the employee whose status is NULL or not terminated counts as active.
      /// </summary>
      private bool EmployeeHasActiveJobs(int employeeID, VNDataStore usersDB, MqCenCore.MqCensusSessionCore session)
      {
        try
        {
          bool b = false;

          string jobTable = GetJobTable(session);
          string sql = "SELECT * FROM [" + jobTable + "] WHERE [nID]=" + employeeID + " AND ([Employment_Status] IS NULL OR [Employment_Status] <> "
              + (int)MqCenCore.UserAccount.EmploymentStatus.Terminated + ")";
          DataSet dataSet = usersDB.ExecuteQuery(sql);

          if (dataSet != null && dataSet.Tables[0].Rows.Count > 0)
          {
            b = true;
          }
          return b;
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
          return false;
        }
      }

      /// <summary>
      /// Queues deprovisioning for each resource linked to the employee under the given role ID.
      /// Returns true unless an exception occurs, including when no resources match.
      /// </summary>
      private bool TerminateJobResources(VNDataStore resourcesDat, VNDataStore actionsDat, int empID, int jobID, MqCenCore.MqCensusSessionCore session)
      {
        try
        {
          string sql = "SELECT [nResID] FROM [tblEmpRes] WHERE [nEmpID]="+empID+" AND nRoleID = "+jobID;
          int[] resIDs = resourcesDat.Execute_GetIDs(sql);
          if (resIDs != null)
          {
            foreach (int id in resIDs)
            {
                ExecutableActions executableActions = new ExecutableActions(session);
                executableActions.AddToBeExecuted(id, (int)MqCenCore.Resource.Status.DeProvisioned, MqCenCore.VNAction.EventTypeEnum.deprovisioning);
            }
          }
          return true;
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
          return false;
        }
      }

      /// <summary>
      /// Unlike EmployeeHasActiveJobs, a row with a NULL status does not match here, because an SQL
      /// comparison with NULL is not true.
      /// </summary>
      private bool EmployeeHasOtherJobsSameRole(int employeeID, int roleID, string roleFieldName, VNDataStore usersDB, MqCenCore.MqCensusSessionCore session)
      {
        try
        {
          bool b = false;
          string jobTable = GetJobTable(session);
          string sql = "SELECT * FROM [" + jobTable + "] WHERE [" + roleFieldName + "]=" + roleID + " AND [nID]=" + employeeID + " AND [Employment_Status]<>" + (int)MqCenCore.UserAccount.EmploymentStatus.Terminated;
          DataSet dataSet = usersDB.ExecuteQuery(sql);

          if (dataSet != null && dataSet.Tables[0].Rows.Count > 0)
          {
            b = true;
          }
          return b;
        }
        catch (Exception ex)
        {
          MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
          return false;
        }
      }

      /// <summary>
      /// Reads the UseMultipleJobs setting on every call. The value "1" selects tblUser; any other
      /// value selects tblUser_Employment.
      /// </summary>
      private string GetJobTable(MqCenCore.MqCensusSessionCore session)
      {
        MqCenCore.ConfigurationItemManager configurationItemMgr = new MqCenCore.ConfigurationItemManager(session);
        string useMultiple = configurationItemMgr.GetSettingValue(MqCenCore.ConfigurationItemManager.Setting.UseMultipleJobs);

        string jobTable = "";
        if (useMultiple == "1")
        {
          jobTable = "tblUser";
        }
        else
        {
          jobTable = "tblUser_Employment";
        }

        return jobTable;
      }

    }
};
