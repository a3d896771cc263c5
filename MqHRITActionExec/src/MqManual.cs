/*
 * Starts an action and later completes it from its record. HandleStartManualAction stamps the
 * start time, marks the action Executing and saves it. HandleActionUpdated marks it OKComplete,
 * with an end time, once the record with the action's ID has a Status equal to
 * Constants.STATUS_COMPLETED. In validate-only mode the start call only writes a log line and
 * finishes the action at once. Both methods log and swallow every exception.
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
    /// An action that a person does by hand: started, it waits until its record's Status is set
    /// to Completed.
    /// </summary>
    internal class MqManual
    {
        public bool HandleStartManualAction(IMqCenApp cenApp, VNAction actTemp, CMqDataStore actionsDB, CMqProject actionsProject, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                actTemp.ExecStart = DateTime.Now;
                actTemp.ExecStatus = VNAction.ExecutionStatus.Executing;
                // Validate-only and Both modes write the same log line, but only validate-only
                // completes the action here; Both leaves it Executing until the record update
                // arrives.
                if (execMode == ExecutableActions.ExecuteMode.ExecuteModeValidateOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                {
                    new MqLogToFile(cenApp).LogAction("Running Action " + actTemp.ID + " in log mode - a manual action would have been started");
                }
                if (execMode == ExecutableActions.ExecuteMode.ExecuteModeValidateOnly)
                {
                    actTemp.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                    actTemp.ExecEnd = DateTime.Now;
                }
                // The start call returns whatever Save reports; any exception thrown above gives
                // false instead, after it is logged.
                return actTemp.Save(actionsDB);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        public void HandleActionUpdated(VNAction action, VNDataStore actionsDB, VNProject project)
        {
            try
            {
                DtsRecord record = project.Records.GetRecord(action.ID);
                // A missing record, or any Status other than completed, leaves the action
                // untouched and unsaved.
                if (record != null && record.GetFieldValueL(VNAction.DtsFields.Status) == Constants.STATUS_COMPLETED)
                {
                    action.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                    action.ExecEnd = DateTime.Now;
                    action.Save(actionsDB.MQDataStore);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
            }
        }
    }
}
