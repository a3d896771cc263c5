/*
 * Handles approval actions in three steps: starting one, completing it once a vote has been
 * recorded, and checking whether an employee's approvals are still pending. Starting an action
 * sets its record's Status to awaiting approval and leaves the action executing.
 * HandleApprovalUpdated later reads that Status and closes the action once it is Approved or
 * Rejected. Errors are logged and swallowed.
 */
using MqCenCore;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;
using System;
using CyneZo;

namespace MqHRITActionExec
{
    /// <summary>
    /// An action that asks for an approval: started, its record awaits approval, and the action
    /// ends when a voter sets the record's Status to Approved or Rejected.
    /// </summary>
    internal class MqApproval
    {
        public bool HandleStartApprovalAction(IMqCenApp cenApp, VNAction actTemp, CMqDataStore actionsDB, CMqProject actionsProject, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                actTemp.ExecStart = DateTime.Now;
                // Executing stays in place when the approval is really asked for, so the action
                // remains open until HandleApprovalUpdated closes it.
                actTemp.ExecStatus = VNAction.ExecutionStatus.Executing;
                if (execMode == ExecutableActions.ExecuteMode.ExecuteModeValidateOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                {
                    new MqLogToFile(cenApp).LogAction("Running Action " + actTemp.ID + " in log mode - an approval would have been asked for");
                }
                if (execMode == ExecutableActions.ExecuteMode.ExecuteActionsOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                {
                    var actions = new VNDataStore(actionsDB);
                    var sql = new SQLStatementBuilder();
                    // Writes the record's Status field, which is separate from the action's
                    // ExecStatus, directly in the records table, keyed by the action's ID.
                    sql.Start_Update(VNProject.TBL_RECORDS);
                    sql.AddUpdateSet(VNAction.DtsFields.Status.Name, Constants.STATUS_AWAITING_APPROVAL);
                    sql.AddEqualCondition(DBTable.DEFAULT_FLD_ID, actTemp.ID);
                    actions.ExecuteNonQuery(sql);
                }
                else
                {
                    // Reached only in validate-only mode; with no approval asked for, the action
                    // is completed at once. ExecuteModeBoth takes the branch above instead.
                    actTemp.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                    actTemp.ExecEnd = DateTime.Now;
                }
                return actTemp.Save(actionsDB);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        public void HandleApprovalUpdated(VNAction action, VNDataStore actionsDB, ref VNProject project, MqCensusSessionCore session)
        {
            try
            {
                // A missing record or an empty Status reads as 0, which is neither outcome, so
                // nothing changes.
                int status = project.Records.GetRecord(action.ID)?.GetFieldValueL(VNAction.DtsFields.Status) ?? 0;
                // Any other status, such as still awaiting approval, leaves the action untouched,
                // so the call can be repeated safely until a vote is in.
                if (status == Constants.STATUS_APPROVED || status == Constants.STATUS_REJECTED)
                {
                    MqEventLog.LogInformation("Approval action " + action.ID + (status == Constants.STATUS_APPROVED ? " approved" : " rejected"));
                    action.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                    action.ExecEnd = DateTime.Now;
                    // Saves through the underlying data store; the result of the save is not
                    // checked.
                    action.Save(actionsDB.MQDataStore);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }

        /// <summary>Whether no approval action of the employee's provisioning is queued and still running.</summary>
        public bool AllHiringApprovalActionsAreComplete(int employeeID, VNDataStore actionsDB)
        {
            // Joins the executions to the action records they belong to and counts those for
            // RequestApproval actions of the provisioning event for this employee whose nStatus is
            // not Terminated.
            string sql = "SELECT COUNT(*) FROM [tblActionExec] e INNER JOIN [tblDts] a ON a.[nID]=e.[nActionID] WHERE a.["
                + VNAction.DtsFields.ActionType.Name + "]=" + (int)VNAction.ActionTypeEnum.RequestApproval
                + " AND a.[" + VNAction.DtsFields.EventType.Name + "]=" + (int)actionEventType.provisioning
                + " AND a.[" + VNAction.DtsFields.EmployeeID.Name + "]=" + employeeID
                + " AND e.[nStatus]<>" + (int)VNAction.ExecutionStatus.Terminated;
            // A count of 0, which includes an employee with no approval actions at all, gives
            // true.
            return MqCenUtils.IfNullL(actionsDB.ExecuteScalar(sql)) == 0;
        }
    }
}
