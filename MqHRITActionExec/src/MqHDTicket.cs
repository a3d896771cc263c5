/*
 * Creates a HelpDesk ticket for an action record and later keeps the action in step with that
 * ticket. When the action names a template ticket, the create handler clones it and sets the
 * contact from the action's employee ID. Otherwise it builds the ticket from the action's default
 * values after resolving their macros. The execute mode decides whether the creation is only
 * logged, actually done, or both, and a created ticket leaves the action InProgress with its
 * TicketID recorded. The update handler later reads that ticket's state and owner back onto the
 * action, and marks the action complete once the ticket reaches the HelpDesk closed state.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using CyneZo;

namespace MqHRITActionExec
{
    public class MqHDTicket
    {

        /// <summary>
        /// The returned value is the result of the last save, or false if no save ran. An unknown
        /// mode, or a failed creation in execute-only mode, gives false. In ExecuteModeBoth the log
        /// branch saves the action as OKComplete first. A successful creation then saves it again
        /// as InProgress, and a failed one leaves the OKComplete save and its result in place.
        /// </summary>
        public bool HandleCreateHelpDeskTicket(VNAction actTemp, VNProject actionsProject, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                MqEventLog.LogInformation("In HandleCreateHelpDeskTicket");

                bool result = false;

                // Set only in memory; it reaches the store only when one of the branches below
                // saves the action.
                actTemp.ExecStart = DateTime.Now;
                // Any template ID above zero selects cloning; zero or below uses the
                // default-values string instead.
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
                        VNProject helpDeskProject = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
                        DtsRecordTemplate templateRecord = new DtsRecordTemplate(helpDeskProject);
                        FieldValueCollection newValues = helpDeskProject.FieldValuesToSave();
                        // The action's own record supplies the employee ID, which is added as the
                        // new ticket's contact on top of the project's FieldValuesToSave.
                        DtsRecord actionRecord = actionsProject.Records.GetRecord(actTemp.ID, false);
                        newValues.Add(HDTicket.DtsFields.Contact, actionRecord.GetFieldValueL(VNAction.DtsFields.EmployeeID), "");

                        // A positive return is the new ticket's ID; zero or below is treated as a
                        // failure, logged as a warning, and the action is not saved by this
                        // branch.
                        int newRecordID = templateRecord.CreateRecord(actTemp.TemplateTicketID, newValues);
                        if (newRecordID > 0)
                        {
                            MqEventLog.LogInformation("New HelpDesk ticket created with ID #" + newRecordID);
                            actTemp.ExecStatus = VNAction.ExecutionStatus.InProgress;
                            actTemp.TicketID = newRecordID;
                            result = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.cenDat).MQDataStore);
                        }
                        else
                        {
                            MqEventLog.LogWarning("Unable to create HelpDesk ticket from template " + actTemp.TemplateTicketID);
                        }
                    }
                }
                else
                {
                    string defVal = actTemp.TicketDefaultValues;
                    MqMacroHelper mh = new MqMacroHelper();
                    // Resolved before the mode checks, so the validate log and the values actually
                    // loaded come from the same expanded string.
                    defVal = mh.ResolveMacros(defVal, false, actTemp.ID, actionsProject.MqProject, actionsProject.Session.CenSessionApp);

                    if (execMode == ExecutableActions.ExecuteMode.ExecuteModeValidateOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                    {
                        MqLogToFile lf = new MqLogToFile(actionsProject.Session.CenSessionApp);
                        lf.LogAction("Running Action " + actTemp.ID + " in log mode - Ticket would have been created in HD project with " + defVal);
                        actTemp.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                        actTemp.ExecEnd = DateTime.Now;
                        result = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.cenDat).MQDataStore);
                    }
                    if (execMode == ExecutableActions.ExecuteMode.ExecuteActionsOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                    {
                        VNProject helpDeskProject = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
                        FieldValueCollection fieldValues = new FieldValueCollection(helpDeskProject);
                        MqEventLog.LogInformation("add ticket with " + defVal);
                        // The expanded string is split into field entries at each ';'.
                        fieldValues.Load(defVal, ';');

                        // Only a positive ID is taken as success; the ID is then stored on the
                        // action so the update handler can find the ticket later.
                        int newRecordID = helpDeskProject.Records.Create(fieldValues);
                        if (newRecordID > 0)
                        {
                            MqEventLog.LogInformation(
                              "New HelpDesk ticket created with ID #" + newRecordID);
                            actTemp.ExecStatus = VNAction.ExecutionStatus.InProgress;
                            actTemp.TicketID = newRecordID;
                            result = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.cenDat).MQDataStore);
                        }
                        else
                        {
                            MqEventLog.LogWarning(
                              "Unable to create HelpDesk ticket with " + defVal);
                        }
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                // Every exception becomes a logged error and a false return; a save that finished
                // before the throw stays in place.
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Uses the TicketID stored by the create handler to load the HelpDesk ticket, and copies
        /// its State and Owner onto the action when they differ. Returns true when nothing differs,
        /// otherwise the result of the save.
        /// </summary>
        public bool HandleUpdateHelpDeskTicket(VNAction actTemp, VNProject actionsProject)
        {
            try
            {
                VNProject helpDeskProject = actionsProject.Session.Projects.Get(VNProject.ProjTemplate.HelpDesk);
                int ticketID = actTemp.TicketID;

                bool actionWasChanged = false;
                bool result = false;
                DtsRecord ticket = new DtsRecord(helpDeskProject.Session, helpDeskProject, ticketID);
                // Disabled before the reads so that State and Owner do not come back as choice
                // IDs, and the comparisons below use what these reads return.
                ticket.GetChoiceFieldValueAsID = false;
                string ticketState = ticket.GetFieldValueS(HDTicket.DtsFields.State);
                // Case is ignored here, so a state that differs only in letter case is not copied;
                // a null state on either side throws and is caught below.
                if (actTemp.TicketState.ToLower() != ticketState.ToLower())
                {
                    actTemp.TicketState = ticketState;
                    actionWasChanged = true;
                }

                string ticketOwner = ticket.GetFieldValueS(HDTicket.DtsFields.Owner);
                if (actTemp.TicketOwner.ToLower() != ticketOwner.ToLower())
                {
                    actTemp.TicketOwner = ticketOwner;
                    actionWasChanged = true;
                }

                if (actionWasChanged)
                {
                    // An exact match, unlike the comparisons above, so the action becomes
                    // OKComplete only when the copied state equals the closed constant character
                    // for character; otherwise its status stays as it was.
                    if (actTemp.TicketState == Constants.HD_CLOSED_STATE_VALUE)
                    {
                        actTemp.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                        actTemp.ExecEnd = DateTime.Now;
                    }
                    result = actTemp.Save(actionsProject.DataStore(VNDataStore.DataStoreType.cenDat).MQDataStore);
                }
                else
                {
                    // No field changed, so the action is not saved and the check still reports
                    // success.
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
