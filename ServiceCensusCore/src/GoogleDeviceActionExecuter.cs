using Google.Apis.Admin.Directory.directory_v1.Data;
using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace ServiceCensusCore
{
    /// <summary>
    /// This class performs actions on Google 
    /// </summary>
    public partial class GoogleDeviceActionExecuter
    {
        public GoogleDeviceActionExecuter(GSuiteClient gClient, MqCensusSessionCore session)
        {
            _gClient = gClient;
            _session = session;
        }

        public async Task<bool> ExecutePendingActions(Uri urlPageToAuthorize, ImportRule importRule, VNProject assetsProj)
        {
            bool rc = false;
            try
            {
                bool googleInitialized = false;
                //get devices with pending actions
                List<AssetBase> assetsWithActionPending = GetAssetsWithPendingAction(assetsProj, importRule.ID);
                // A null list means the query found no rows; nothing is opened with Google in that
                // case.
                if (assetsWithActionPending != null && assetsWithActionPending.Count > 0)
                {
                    if (!googleInitialized)
                    {
                        var task = _gClient.SessionDispatcher.OpenSessionNonInteractive(importRule, _gClient, urlPageToAuthorize);
                        // Waits at most 10 seconds for the sign-in; on timeout the task keeps
                        // running but this cycle treats Google as not initialized and skips all
                        // assets.
                        if (task.Wait(10 * 1000) && task.Result)//wait 10 seconds
                            googleInitialized = task.Result;
                    }

                    if (googleInitialized)
                    {
                        int cnt = 0;
                        foreach (AssetBase asset in assetsWithActionPending)
                        {
                            //Also return fieds to be updated when this request is completed.
                            var fieldsToRecUp = assetsProj.FieldValuesToSave();
                            //Execute
                            rc = Execute(asset.ExternalID, importRule, asset.ToDoActions, fieldsToRecUp);
                            cnt++;
                            // Logs on the first asset and then every 100th, which keeps the event
                            // log short for large batches.
                            if (cnt == 1 || cnt % 100 == 0)
                                MqEventLog.LogInformation("Already executed pending actions on " + cnt + " assets out of a total of " + assetsWithActionPending.Count);

                            //Update record
                            DtsRecord rec = assetsProj.Records.GetRecord(asset.ID);
                            rec.Update(fieldsToRecUp);

                            //Now Update the device fields to ensure the ToDoActions field will be reflecting the action to be taken
                            _gClient.SyncDevice(asset, importRule);
                        }// for each retrieved asset
                    }// Google was initialized
                    else
                    {
                        MqEventLog.LogWarning("Could not open a session with Google");
                    }
                }// We have assets with pending actions
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return rc;
        }// ExecutePendingActions

        public List<AssetBase> GetAssetsWithPendingAction(VNProject assetsProj, int integrationRecID)
        {
            List<AssetBase> retVal = null;
            var sb = new CyneZo.SQLStatementBuilder();
            sb.AddCondition_IsNotNull(Asset.DtsFields.ToDoActions);
            sb.AddEqualCondition(Asset.DtsFields.IntegrationSource, integrationRecID);
            var fieldList = new string[] { Asset.DtsFields.ID.Name, Asset.DtsFields.ExternalID.Name, Asset.DtsFields.ToDoActions.Name };
            DataTable tb = assetsProj.Records.Get(sb, 100, fieldList);
            if (tb != null && tb.Rows.Count > 0)
            {
                retVal = new List<AssetBase>();
                foreach (DataRow row in tb.Rows)
                {
                    var rowWrap = new CyneZo.VNDataRow(row);
                    AssetBase asset = new AssetBase(assetsProj);
                    asset.ID = rowWrap.GetL(Asset.DtsFields.ID.Name);
                    asset.ExternalID = rowWrap.Get(Asset.DtsFields.ExternalID.Name);
                    asset.ToDoActions = rowWrap.Get(Asset.DtsFields.ToDoActions.Name);
                    retVal.Add(asset);
                }
                MqEventLog.LogInformation("Number of devices to process now with pending action (max of per cycle" + 100 + "): " + retVal.Count);
            }
            return retVal;
        }

        /// <summary>
        /// Action name sent to Google for every replacement or retirement; the specific case goes
        /// in DeprovisionReason.
        /// </summary>
        const string DEPROVISION = "deprovision";
        GSuiteClient _gClient = null;

        #region Private Methods

        /// <summary>
        /// Member names are sent to Google verbatim through ToString, so renaming one changes the
        /// request.
        /// </summary>
        private enum GoogleDeviceAction
        {
            /**
	        * Device will be marked as different_model_replacement in G Suite. It will be automatically deprovisioned
	        * after 20 days.
	        */
            different_model_replacement,

            /**
	        * Device will be marked as deprovisioned permanently since it is being discontinued. Once it is marked as
	        * retiring device in G Suite, device cannot return to the domain, it will need to be enrolled as a new
	        * device.
	        */
            retiring_device,

            /**
	        * Device will be marked as same_model_replacement in G Suite. It will be automatically deprovisioned after
	        * 20 days.
	        */
            same_model_replacement,

            /**
	        * Device will be marked as upgrade_transfer in G Suite. It will be automatically deprovisioned after 20
	        * days.
	        */
            upgrade_transfer,

            /**
	        * The acton used to disable the device in G Suite.
	        */
            disable,

            /**
	         * The reenable operation used to make the device active again.  Note that a device must be powered and on the network
	         * to be able to be re-enabled.
	         */
            reenable
        }

        // From https://cloud.google.com/chrome-enterprise/premium/docs/device-api#device-actions

        /// <summary>
        /// Supported commands from Google API
        /// </summary>
        private enum CommandType
        {
            /// <summary>
            /// Member names are sent verbatim as the command type through ToString; do not rename
            /// them.
            /// </summary>
            COMMAND_TYPE_UNSPECIFIED,
            /// <summary>
            /// Command type to reboot the device.
            /// </summary>
            REBOOT,
            /// <summary>
            /// Command type to take a screenshot of the device's screen.
            /// </summary>
            TAKE_A_SCREENSHOT,
            /// <summary>
            /// Command type to set the volume of the device.
            /// </summary>
            SET_VOLUME,
            /// <summary>
            /// Command type to wipe all local user accounts on the device.
            /// </summary>
            WIPE_USERS,
            /// <summary>
            /// Command type to powerwash the device at next login screen.
            /// </summary>
            REMOTE_POWERWASH
        }

        /// <summary>
        /// Execute simple actions into Google
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        private bool ExecuteSimpleAction(string deviceID, GoogleDeviceAction action, ImportRule importRule, out string message)
        {
            bool rc = false;
            message = "";
            MqEventLog.LogInformation("Executing the action " + action + " on device:" + deviceID, MqEventLog.EventLogLevel.Debug);
            try
            {
                var gReq = new ChromeOsDeviceAction();
                gReq.Action = action.ToString();
                // Get returns null when no session is open for this integration, which surfaces
                // here as an exception caught below.
                var request = _gClient.SessionDispatcher.Get(importRule.ID).Chromeosdevices.Action(gReq, importRule.TenantID, deviceID);
                string gResponse = request.Execute();
                // An empty response body from the action call is treated as success; any returned
                // text is kept as the error message.
                if (string.IsNullOrEmpty(gResponse))
                {
                    MqEventLog.LogInformation("Successfully executed the action " + action + " on device:" + deviceID + " in Google.");
                    rc = true;
                }
                else
                {
                    MqEventLog.LogError("Error executing the action " + action + " on device:" + deviceID + ":\n" + gResponse);
                    message = gResponse;
                }
            }
            catch (Exception ex)
            {
                string msg = "Device: " + deviceID + " failed to execute an action in Google. Action was:" + action;
                MqEventLog.LogError(ex, msg);
                message = msg + "\n" + ex.Message;
            }
            return rc;
        }// ExecuteSimpleAction

        /// <summary>
        /// Deprovisions the device in Google using the given action as the deprovision reason
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        private bool DeprovisionDevice(string deviceID, GoogleDeviceAction action, ImportRule importRule, out string message)
        {
            bool rc = false;
            message = "";
            // An empty device ID returns false with an empty message, without calling Google.
            if (!string.IsNullOrEmpty(deviceID))
            {
                MqEventLog.LogInformation("Device:" + deviceID + " reason:" + action, MqEventLog.EventLogLevel.Debug);
                try
                {
                    var gReq = new ChromeOsDeviceAction();
                    gReq.Action = DEPROVISION;
                    gReq.DeprovisionReason = action.ToString();
                    var request = _gClient.SessionDispatcher.Get(importRule.ID).Chromeosdevices.Action(gReq, importRule.TenantID, deviceID);
                    string gResponse = request.Execute();
                    if (string.IsNullOrEmpty(gResponse))
                    {
                        MqEventLog.LogInformation("Device:" + deviceID + " was deprovisioned in Google. Reason:" + action);
                        rc = true;
                    }
                    else
                    {
                        MqEventLog.LogError("GSuiteClient.DeprovisionDevice, Error: " + gResponse);
                        message = gResponse;
                    }
                }
                catch (Exception ex)
                {
                    string msg = "Device: " + deviceID + " was NOT deprovisioned in Google. Action was:" + action;
                    MqEventLog.LogError(ex, msg);
                    message = msg + "\n" + ex.Message;
                }
            }
            return rc;
        }// DeprovisionDevice

        #endregion

        public bool Execute(string deviceID, ImportRule importRule, string actionNameOrID, FieldValueCollection fieldsToUpdateAfterExecute)
        {
            bool rc = false;
            try
            {
                Asset.Action censusAction;
                // A numeric string is taken as the action value and anything else as a
                // case-insensitive name, e.g. "5" maps to value 5 and "reboot" to the member named
                // Reboot; a value of 0 cannot be given as a number and falls to name parsing.
                int intValue = MqCenUtils.IfNullL(actionNameOrID);
                if (intValue == 0)
                    censusAction = (Asset.Action)Enum.Parse(typeof(Asset.Action), actionNameOrID, true);
                else
                    censusAction = (Asset.Action)intValue;
                //try to execute
                rc = Execute(deviceID, importRule, censusAction, fieldsToUpdateAfterExecute);
            }
            catch (Exception ex)
            {
                MqEventLog.LogInformation("Cannot execute action " + actionNameOrID + " on or device:" + deviceID);
                MqEventLog.LogError(ex);
            }
            return rc;
        }

        /// <summary>
        /// Executes on Google an action
        /// </summary>
        /// <param name="deviceID"></param>
        /// <param name="action"></param>
        /// <returns>true if action was executed succesfully</returns>
        public bool Execute(string deviceID, ImportRule importRule, Asset.Action action, FieldValueCollection fieldsToUpdateAfterExecute)
        {
            bool rc = false;
            string msg = "";
            switch (action)
            {
                case Asset.Action.DifferentModelReplacement:
                    rc = DeprovisionDevice(deviceID, GoogleDeviceAction.different_model_replacement, importRule, out msg);
                    break;
                case Asset.Action.Retired:
                    rc = DeprovisionDevice(deviceID, GoogleDeviceAction.retiring_device, importRule, out msg);
                    break;
                case Asset.Action.SameModelReplacement:
                    rc = DeprovisionDevice(deviceID, GoogleDeviceAction.same_model_replacement, importRule, out msg);
                    break;
                case Asset.Action.UpgradeTransfer:
                    rc = DeprovisionDevice(deviceID, GoogleDeviceAction.upgrade_transfer, importRule, out msg);
                    break;
                case Asset.Action.Disable:
                    rc = ExecuteSimpleAction(deviceID, GoogleDeviceAction.disable, importRule, out msg);
                    break;
                case Asset.Action.Reenable:
                    rc = ExecuteSimpleAction(deviceID, GoogleDeviceAction.reenable, importRule, out msg);
                    break;
                case Asset.Action.PowerwashDevice:
                    rc = IssueCommand(deviceID, CommandType.REMOTE_POWERWASH, importRule, out msg);
                    break;
                case Asset.Action.WipeUserAccounts:
                    rc = IssueCommand(deviceID, CommandType.WIPE_USERS, importRule, out msg);
                    break;
                case Asset.Action.RebootDevice:
                    rc = IssueCommand(deviceID, CommandType.REBOOT, importRule, out msg);
                    break;
                // Unsupported actions still reach the code below, so the pending action is cleared
                // and a failure is logged on the asset.
                default:
                    MqEventLog.LogInformation("Could not find a valid action to execute for device:" + deviceID + ". Action specified was:" + action);
                    //return false because the action is not supported
                    break;
            }//switch
            string resultMsg = "";
            if (rc)
                resultMsg = "The action " + action + " was executed successfully on " + DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT);
            else
                resultMsg = "The action " + action + " failed to execute on " + DateTime.Now.ToString(CenUtilsNETConstants.DATETIME_OUTPUT_FORMAT) + ".\n" + msg;
            //Add to activity log the result
            fieldsToUpdateAfterExecute.Add(Asset.DtsFields.ToDoActions, "<mqnull>", "");
            fieldsToUpdateAfterExecute.Add(Asset.DtsFields.ActivityLog, resultMsg + Environment.NewLine, "");
            return rc;
        }// Execute

        private bool IssueCommand(string deviceID, CommandType command, ImportRule importRule, out string message)
        {
            bool rc = false;
            message = "";
            // An empty device ID returns false with an empty message, without calling Google.
            if (!string.IsNullOrEmpty(deviceID))
            {
                MqEventLog.LogInformation("Device:" + deviceID, MqEventLog.EventLogLevel.Debug);
                try
                {
                    var request = _gClient.SessionDispatcher.Get(importRule.ID).Customer.Devices.Chromeos.IssueCommand(new DirectoryChromeosdevicesIssueCommandRequest() { CommandType = command.ToString() }, importRule.TenantID, deviceID);
                    var response = request.Execute();
                    //Check that we got a command id
                    if (response != null && response.CommandId.HasValue && response.CommandId > 0)
                    {
                        MqEventLog.LogInformation("The device:" + deviceID + " was sent a command:" + command + ". Google returned a command id:" + response.CommandId);
                        rc = true;
                    }
                    else
                    {
                        message = "Error, invalid response from Google to the command " + command + " sent to the device: " + deviceID;
                        MqEventLog.LogError(message);
                    }
                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex);
                    message = ex.Message;
                }
            }
            return rc;
        }// IssueCommand
    }// class
} // namespace
