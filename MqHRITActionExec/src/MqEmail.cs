/*
 * Queues an email for an action by inserting a row into tblMailQueue in the actions data store,
 * instead of sending it directly. HandleSendEmail first checks that a sender and a recipient are
 * set. It then resolves macros in the address, subject and body fields on the action itself and
 * logs the message in validate mode. In execute mode it hands those values to AddMailQueueRow. In
 * every mode, a valid action ends OKComplete and is saved with its resolved fields.
 */
using ADODB;
using MqCenCore;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;
using System;

namespace MqHRITActionExec
{
    internal class MqEmail
    {
        /// <summary>
        /// Returns false when the sender or recipient is empty, in which case nothing is queued or
        /// saved, or when any step throws. Otherwise it returns the result of the save.
        /// </summary>
        public bool HandleSendEmail(IMqCenApp cenApp, CMqProject actionsProject, VNAction actTemp, CMqDataStore actionsDB, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                bool result = false;

                actTemp.ExecStart = DateTime.Now;
                cenDSConnectionReturnEnum connectionReturn = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
                // The check runs on the raw values before macros are resolved, so a macro that
                // resolves to an empty string still passes it.
                if (actTemp.EmailTo != "" && actTemp.EmailFrom != "")
                {
                    // The queue ID is requested before the mode is checked, so validate-only runs
                    // request one too, even though they write no row.
                    int newEmailQueueID = MqCenUtils.GetNewID(actionsDB.GetConnection(ref connectionReturn), "tblMailQueue", Constants.FLD_ID);
                    MqMacroHelper mh = new MqMacroHelper();
                    // The resolved text overwrites the action's own fields, so the saved action
                    // holds the expanded addresses, subject and body, and the macros are gone
                    // after this run.
                    actTemp.EmailTo = mh.ResolveMacros(actTemp.EmailTo, false, actTemp.ID, actionsProject, cenApp);
                    actTemp.EmailFrom = mh.ResolveMacros(actTemp.EmailFrom, false, actTemp.ID, actionsProject, cenApp);
                    actTemp.EmailCc = mh.ResolveMacros(actTemp.EmailCc, false, actTemp.ID, actionsProject, cenApp);
                    actTemp.EmailSubject = mh.ResolveMacros(actTemp.EmailSubject, false, actTemp.ID, actionsProject, cenApp);

                    actTemp.EmailBody = mh.ResolveMacros(actTemp.EmailBody, false, actTemp.ID, actionsProject, cenApp);

                    if (execMode == ExecutableActions.ExecuteMode.ExecuteModeValidateOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                    {
                        MqLogToFile lf = new MqLogToFile(cenApp);
                        lf.LogAction("Running Action " + actTemp.ID + " in log mode - Email would have been sent to " +
                                      actTemp.EmailTo + " from " + actTemp.EmailFrom + " with subject: " + actTemp.EmailSubject + "; and body: " + actTemp.EmailBody);
                    }
                    if (execMode == ExecutableActions.ExecuteMode.ExecuteActionsOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                    {
                        // Attachments and reply-to are passed empty, the message ID as 0 and no
                        // receipt is requested; only the addresses, subject, body and HTML flag
                        // come from the action.
                        AddMailQueueRow(
                          newEmailQueueID,
                          actTemp.EmailFrom,
                          actTemp.EmailTo,
                          actTemp.EmailCc,
                          actTemp.EmailSubject,
                          actTemp.EmailBody,
                          "",
                          actTemp.EmailBodyIsHTML,
                          "", // reply to
                          0, // message ID
                          false, // email receipt requested
                          actionsDB);
                    }
                    actTemp.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                    actTemp.ExecEnd = DateTime.Now;
                    result = actTemp.Save(actionsDB);
                }
                else
                {
                    MqEventLog.LogWarning("There must be both a recipient and a sender for the email (Action ID: " + actTemp.ID + ")");
                }

                return result;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }
        }


        /// <summary>
        /// Writes one row covering all eleven mail columns. The fields and values arrays are filled
        /// in matching order, so index n of one must stay paired with index n of the other.
        /// </summary>
        private void AddMailQueueRow(int id, string from, string recipients, string cc, string subject, string bodyText, string attachments,
        bool htmlBody, string replyTo, int messageID, bool requireReceipt, CMqDataStore actionsDat)
        {
            // The HTML and receipt flags are stored as 1 or 0 rather than as booleans.
            int int_htmlBody = 0;
            if (htmlBody)
            {
                int_htmlBody = 1;
            }
            int int_RequireReceipt = 0;
            if (requireReceipt)
            {
                int_RequireReceipt = 1;
            }

            ADODB.Recordset rs = new ADODB.Recordset();
            cenDSConnectionReturnEnum connectionReturn = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
            // WHERE 0=1 matches no rows, which gives an empty updatable keyset carrying the
            // table's columns for the new row to be added to.
            rs.Open("SELECT * FROM " + MqCenUtils.BracketString("tblMailQueue") + " WHERE 0=1", actionsDat.GetConnection(ref connectionReturn), CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic, 1);
            object[] fields = new object[11];
            object[] values = new object[11];

            fields[0] = Constants.FLD_ID;
            fields[1] = Constants.FLD_FROM;
            fields[2] = Constants.FLD_RECIPIENTS;
            fields[3] = Constants.FLD_CC;
            fields[4] = Constants.FLD_SUBJECT;
            fields[5] = Constants.FLD_BODY_TEXT;
            fields[6] = Constants.FLD_mATTACHMENTS;
            fields[7] = Constants.FLD_HTML_BODY;
            fields[8] = Constants.FLD_REPLY_TO;
            fields[9] = Constants.FLD_MESSAGE_ID;
            fields[10] = Constants.FLD_REQUIRE_RECEIPT;

            values[0] = id;
            values[1] = from;
            values[2] = recipients;
            values[3] = cc;
            values[4] = subject;
            values[5] = bodyText;
            values[6] = attachments;
            values[7] = int_htmlBody;
            values[8] = replyTo;
            values[9] = messageID;
            values[10] = int_RequireReceipt;
            // Passing both arrays to AddNew posts the new row at once, so the recordset is closed
            // without a separate Update call.
            rs.AddNew(fields, values);
            rs.Close();
        }

    }
}
