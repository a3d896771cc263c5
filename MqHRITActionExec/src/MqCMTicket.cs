/*
 * Creates a Change Management ticket for an action record and later keeps the action in step with
 * that ticket. The create handler takes one of two routes. With a template ticket ID it clones
 * that template and sets the contact from the action's employee ID. Otherwise it builds the ticket
 * from the action's default values after resolving their macros. The execute mode decides whether
 * the work is only written to the action log, actually done, or both, and a created ticket leaves
 * the action InProgress with its TicketID set. The update handler then reads that ticket's state
 * and owner back onto the action, and completes the action once the ticket reaches the closed
 * state.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using CyneZo;

namespace MqHRITActionExec
{
    public class MqCMTicket
    {


        /// <summary>
        /// Returns the result of the last action save. It is false when no mode branch runs, and
        /// false when creation fails in execute-only mode. In ExecuteModeBoth the log branch first
        /// saves the action as OKComplete, and a successful creation then saves it again as
        /// InProgress. If creation fails in that mode, the earlier OKComplete save stands and its
        /// result is returned.
        /// </summary>
        public bool HandleCreateChangeMgmtTicket(VNAction actTemp, VNProject actionsProject, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                bool result = false;

                // ExecStart is set only in memory here, before any branch, so it reaches the store
                // only through one of the later saves.
                actTemp.ExecStart = DateTime.Now;
                // A positive template ID selects the template route; zero or a negative value
                // falls through to the default-values route.
                if (actTemp.TemplateTicketID > 0)
                {
                    if (execMode == ExecutableActions.ExecuteMode.ExecuteModeValidateOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                    {
                        MqLogToFile lf = new MqLogToFile(actionsProject.Session.CenSessionApp);
                        lf.LogAction("Running Action " + actTemp.ID + " in log mode - Ticket would have been created in " + actionsProject.Name + " based on template " + actTemp.TemplateTicketID);
                        actTemp.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                        actTemp.ExecEnd = DateTime.Now;
                        result = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.cenDat).MQDataStore);
                    }
                    if (execMode == ExecutableActions.ExecuteMode.ExecuteActionsOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                    {
                        VNProject changeMgmtProject = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.ChangeMgmt);
                        DtsRecordTemplate templateRecord = new DtsRecordTemplate(changeMgmtProject);
                        FieldValueCollection newValues = changeMgmtProject.FieldValuesToSave();
                        // The employee ID is read from the action's own record in the actions
                        // project. It becomes the new ticket's contact, the one value added on top
                        // of FieldValuesToSave before the template is cloned.
                        DtsRecord actionRecord = actionsProject.Records.GetRecord(actTemp.ID, false);
                        newValues.Add(ChangeRequest.DtsFields.Contact, actionRecord.GetFieldValueL(VNAction.DtsFields.EmployeeID), "");

                        // Only a positive ID counts as a created record; any other value is logged
                        // as a warning and leaves the action unsaved by this branch.
                        int newRecordID = templateRecord.CreateRecord(actTemp.TemplateTicketID, newValues);
                        if (newRecordID > 0)
                        {
                            MqEventLog.LogInformation("New Change Management ticket created with ID #" + newRecordID);
                            actTemp.ExecStatus = VNAction.ExecutionStatus.InProgress;
                            actTemp.TicketID = newRecordID;
                            result = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.cenDat).MQDataStore);
                        }
                        else
                        {
                            MqEventLog.LogWarning("Unable to create Change Management ticket from template " + actTemp.TemplateTicketID);
                        }
                    }
                }
                else
                {
                    string defVal = actTemp.TicketDefaultValues;
                    MqMacroHelper mh = new MqMacroHelper();
                    // Macros are resolved once, before the mode checks, so the logged text and the
                    // text loaded into the ticket are the same string.
                    defVal = mh.ResolveMacros(defVal, false, actTemp.ID, actionsProject.MqProject, actionsProject.Session.CenSessionApp);
                    if (execMode == ExecutableActions.ExecuteMode.ExecuteModeValidateOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                    {
                        MqLogToFile lf = new MqLogToFile(actionsProject.Session.CenSessionApp);
                        lf.LogAction("Running Action " + actTemp.ID + " in log mode - Change Requests would have been created in CM with " + defVal);
                        actTemp.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                        actTemp.ExecEnd = DateTime.Now;
                        result = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.cenDat).MQDataStore);
                    }
                    if (execMode == ExecutableActions.ExecuteMode.ExecuteActionsOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                    {
                        VNProject changeMgmtProject = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.ChangeMgmt);
                        FieldValueCollection fieldValues = new FieldValueCollection(changeMgmtProject);
                        // The resolved string is split into field entries with ';' as the
                        // separator between them.
                        fieldValues.Load(defVal, ';');

                        int newRecordID = changeMgmtProject.Records.Create(fieldValues);
                        if (newRecordID > 0)
                        {
                            MqEventLog.LogInformation(
                              "New Change Management ticket created with ID #" + newRecordID);
                            actTemp.ExecStatus = VNAction.ExecutionStatus.InProgress;
                            actTemp.TicketID = newRecordID;
                            result = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.cenDat).MQDataStore);
                        }
                        else
                        {
                            MqEventLog.LogWarning(
                              "Unable to create Change Management ticket with " + defVal);
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception is wrapped, logged and reported as false; a save that finished
                // before the throw is not undone.
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }


        /// <summary>
        /// Reads the ticket whose ID the create handler stored on the action and copies its State
        /// and Owner onto the action. Returns true when neither differs, otherwise the result of
        /// the save.
        /// </summary>
        public bool HandleUpdateChangeMgmtTicket(VNAction actTemp, VNProject actionsProject)
        {
            try
            {
                VNProject changeMgmtProject = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.ChangeMgmt);
                int ticketID = actTemp.TicketID;

                bool actionWasChanged = false;
                bool result = false;
                DtsRecord ticket = new DtsRecord(changeMgmtProject.Session, changeMgmtProject, ticketID);
                // Turned off before the reads so that State and Owner are not returned as choice
                // IDs; the values compared below and the closed-state constant are matched against
                // what these reads return.
                ticket.GetChoiceFieldValueAsID = false;
                string ticketState = ticket.GetFieldValueS(ChangeRequest.DtsFields.State);
                // The comparison ignores case, so a state that differs only in case leaves the
                // action unchanged; a null on either side throws and ends in the catch.
                if (actTemp.TicketState.ToLower() != ticketState.ToLower())
                {
                    actTemp.TicketState = ticketState;
                    actionWasChanged = true;
                }

                string ticketOwner = ticket.GetFieldValueS(ChangeRequest.DtsFields.Owner);
                if (actTemp.TicketOwner.ToLower() != ticketOwner.ToLower())
                {
                    actTemp.TicketOwner = ticketOwner;
                    actionWasChanged = true;
                }

                if (actionWasChanged)
                {
                    // This match is exact, unlike the case-free checks above. For example, a new
                    // state that differs from the closed constant only in case is copied onto the
                    // action but does not complete it.
                    if (actTemp.TicketState == Constants.CM_CLOSED_STATE_VALUE)
                    {
                        actTemp.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                        actTemp.ExecEnd = DateTime.Now;
                    }
                    result = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.cenDat).MQDataStore);
                }
                else
                {
                    // Nothing differed, so nothing is saved and the check counts as successful.
                    result = true;
                }

                return result;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }


    }
}
