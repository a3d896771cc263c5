/*
 * Defines how actions are queued, loaded and run. ExecutableActions queues actions by inserting
 * Waiting rows into tblActionExec of the Actions project's store, either by ID or as the actions a
 * resource defines for a status and event type, and it then sets the resource's provisioning
 * status; ExpiredAssets feeds it every expired asset. MqActionCol reads the queue back joined with
 * the action records and builds one VNAction per row, and VNAction.Save writes that action's
 * execution state back to the queue row matched by nActionID. DtsRecordTemplate copies template
 * records, and MqMacroHelper fills %name% macros from an action's record.
 */
using CyneZo;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace MqCenCore
{
    /// <summary>The events that actions are defined for (an action's Event_Type).</summary>
    public enum actionEventType
    {
        /// <summary>
        /// These are the same numbers as VNAction.EventTypeEnum, which the ExecutableActions
        /// overload relies on when it casts one enum to the other.
        /// </summary>
        provisioning = 1,
        deprovisioning = 2
    }

    /// <summary>The COM interface of the HR/IT action executor.</summary>
    [ComVisible(true)]
    public interface IMqHRITActionExec
    {
        void PerformActions(CMqProject actionsMqProject, IMqCenApp cenApp);
        void AddActionsToBeExecuted(CMqDataStore resourcesDat, CMqDataStore actionsDat, int employeeID, actionEventType type, IMqCenApp cenApp);
        void AddActionsToBeExecutedByResource(CMqDataStore resourcesDat, CMqDataStore actionsDat, int resourceID, int resourceStatus, actionEventType type, IMqCenApp cenApp);
    }

    public static class Resource
    {
        /// <summary>Where a resource (an asset people are given) is in its provisioning.</summary>
        public enum Status
        {
            /// <summary>
            /// ExecutableActions sets Provisioning or DeProvisioning when it queues a resource's
            /// actions; ExpiredAssets skips assets already at DeProvisioning or DeProvisioned, so
            /// each expired asset is queued only once.
            /// </summary>
            Provisioning = 1,
            Provisioned = 2,
            DeProvisioning = 3,
            DeProvisioned = 4
        }
    }

    public static class RoleResource
    {
        /// <summary>How a role uses a resource.</summary>
        public enum UsageType
        {
            Fixed = 1,
            Optional = 2
        }
    }

    /// <summary>The fields of a help desk ticket.</summary>
    public static class HDTicket
    {
        public static class DtsFields
        {
            /// <summary>
            /// Uses the same field numbers and column names as ChangeRequest.DtsFields.
            /// </summary>
            public static readonly DeclaredDtsField Contact = new DeclaredDtsField(2, "nContact");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(3, "nState");
            public static readonly DeclaredDtsField Owner = new DeclaredDtsField(4, "tOwner");
        }
    }

    /// <summary>The fields of a change request.</summary>
    public static class ChangeRequest
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Contact = new DeclaredDtsField(2, "nContact");
            public static readonly DeclaredDtsField State = new DeclaredDtsField(3, "nState");
            public static readonly DeclaredDtsField Owner = new DeclaredDtsField(4, "tOwner");
        }
    }

    /// <summary>
    /// An action of the Actions project (its record) as it runs: its execution state is its row
    /// of tblActionExec in the project's data store, where ExecutableActions queued it.
    /// </summary>
    public class VNAction
    {
        /// <summary>
        /// The queue table has one row per queued action, keyed by nActionID, and holds nStatus,
        /// dQueued, dExecStart, dExecEnd and the ticket columns.
        /// </summary>
        internal const string TBL_ACTION_EXEC = "tblActionExec";

        /// <summary>Handlers write the names of their outcome; the cycle reads Executing and Terminated.</summary>
        public enum ExecutionStatus
        {
            Waiting = 1,
            /// <summary>
            /// Executing and InProgress are one value, as are Terminated and OKComplete, so a
            /// comparison with either name matches both.
            /// </summary>
            Executing = 2, InProgress = 2,
            Terminated = 3, OKComplete = 3
        }

        public enum ActionTypeEnum
        {
            /// <summary>
            /// Stored in nActionType; a number outside this list still casts, giving a value with
            /// no name.
            /// </summary>
            Command = 1,
            MailMessage = 2,
            HelpDeskTicket = 3,
            ChangeMgmtTicket = 4,
            Manual = 5,
            RequestApproval = 6,
            ActiveDirectory = 7
        }

        /// <summary>Action types of actions the asset requests make.</summary>
        public enum ActionTypeType
        {
            Asset_Allocation = 8
        }

        public enum EventTypeEnum
        {
            provisioning = 1,
            deprovisioning = 2
        }

        public enum ActionEventType
        {
            PetitionPending = 3
        }

        public enum ActionUsageType
        {
            Asset_Request = 1
        }

        public enum ActionStartedType
        {
            NOT_STARTED = 0,
            STARTED = 1
        }

        /// <summary>The directory task of an ActiveDirectory action.</summary>
        public enum ADTaskEnum
        {
            CreateUser = 1,
            SetPassword = 2,
            ExpirePassword = 3,
            Lock = 4,
            Unlock = 5,
            Enable = 6,
            Disable = 7,
            MoveToOU = 8,
            AddToGroup = 9,
            RemoveFromGroup = 10,
            SetHomeDirectory = 11,
            DeleteUser = 12
        }

        /// <summary>
        /// Each field is declared with a number and its column name; the VNAction constructor reads
        /// a row by these names.
        /// </summary>
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(1, "tName");
            /// <summary>The kind of a charge (a fine's type): a field of the Charges project.</summary>
            public static readonly DeclaredDtsField Charge_Type = new DeclaredDtsField(10, "nChargeType");
            public static readonly DeclaredDtsField ActionType = new DeclaredDtsField(2, "nActionType");
            /// <summary>
            /// Holds an actionEventType number; AddToBeExecuted for a resource filters the
            /// resource's actions on it.
            /// </summary>
            public static readonly DeclaredDtsField EventType = new DeclaredDtsField(3, "Event_Type");
            public static readonly DeclaredDtsField EmployeeID = new DeclaredDtsField(4, "Employee_ID");
            public static readonly DeclaredDtsField PrevAction = new DeclaredDtsField(5, "nPrevAction");
            public static readonly DeclaredDtsField EarliestStartDate = new DeclaredDtsField(6, "dEarliestStart");
            public static readonly DeclaredDtsField Command = new DeclaredDtsField(7, "tCommand");
            public static readonly DeclaredDtsField EmailTo = new DeclaredDtsField(8, "tEmailTo");
            public static readonly DeclaredDtsField EmailFrom = new DeclaredDtsField(9, "tEmailFrom");
            public static readonly DeclaredDtsField EmailCc = new DeclaredDtsField(10, "tEmailCc");
            public static readonly DeclaredDtsField EmailSubject = new DeclaredDtsField(11, "tEmailSubject");
            public static readonly DeclaredDtsField EmailBody = new DeclaredDtsField(12, "mEmailBody");
            public static readonly DeclaredDtsField EmailBodyIsHTML = new DeclaredDtsField(13, "fEmailBodyIsHTML");
            public static readonly DeclaredDtsField TemplateTicketID = new DeclaredDtsField(14, "nTemplateTicketID");
            public static readonly DeclaredDtsField TicketDefaultValues = new DeclaredDtsField(15, "tTicketDefaultValues");
            public static readonly DeclaredDtsField ADTask = new DeclaredDtsField(16, "nADTask");
            public static readonly DeclaredDtsField ADUserName = new DeclaredDtsField(17, "tADUserName");
            public static readonly DeclaredDtsField ADOU = new DeclaredDtsField(18, "tADOU");
            public static readonly DeclaredDtsField ADGroup = new DeclaredDtsField(19, "tADGroup");
            public static readonly DeclaredDtsField ADPassword = new DeclaredDtsField(20, "tADPassword");
            public static readonly DeclaredDtsField ADHomeDirectory = new DeclaredDtsField(21, "tADHomeDirectory");
            public static readonly DeclaredDtsField ApprovalQuestion = new DeclaredDtsField(22, "tApprovalQuestion");
            public static readonly DeclaredDtsField Summary = new DeclaredDtsField(23, "tSummary");
            public static readonly DeclaredDtsField Asset_Request_ID = new DeclaredDtsField(24, "nAssetRequestID");
            public static readonly DeclaredDtsField RequestedAssetType = new DeclaredDtsField(25, "nRequestedAssetType");
            public static readonly DeclaredDtsField UsageType = new DeclaredDtsField(26, "nUsageType");
            public static readonly DeclaredDtsField ActionStarted = new DeclaredDtsField(27, "nActionStarted");
            public static readonly DeclaredDtsField Owner = new DeclaredDtsField(28, "nOwner");
            public static readonly DeclaredDtsField Priority = new DeclaredDtsField(29, "nPriority");
            public static readonly DeclaredDtsField Assigned_Work_Team = new DeclaredDtsField(30, "nAssignedWorkTeam");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(31, "nStatus");
            public static readonly DeclaredDtsField Minimum_Voters = new DeclaredDtsField(32, "nMinimumVoters");
            public static readonly DeclaredDtsField Voters_ID1 = new DeclaredDtsField(33, "mVotersID1");
            public static readonly DeclaredDtsField Voters_ID2 = new DeclaredDtsField(34, "mVotersID2");
            public static readonly DeclaredDtsField Voters_ID3 = new DeclaredDtsField(35, "mVotersID3");
            public static readonly DeclaredDtsField Submitter = new DeclaredDtsField(36, "nSubmitter");
            public static readonly DeclaredDtsField RequestedAssetOwner = new DeclaredDtsField(37, "nRequestedAssetOwner");
            public static readonly DeclaredDtsField Number_Fulfilled = new DeclaredDtsField(38, "nNumberFulfilled");
            public static readonly DeclaredDtsField Allocated_Assets = new DeclaredDtsField(39, "tAllocatedAssets");
        }

        /// <summary>
        /// Built from a row of MqActionCol.Load, which holds the action record's columns plus the
        /// queue's columns. Any column missing or null gives its empty value, so an enum property
        /// reads 0 in that case.
        /// </summary>
        internal VNAction(DataRow row)
        {
            ID = VNDataRow.GetL(row, "nID");
            ActionType = (ActionTypeEnum)VNDataRow.GetL(row, DtsFields.ActionType.Name);
            PrevAction = VNDataRow.GetL(row, DtsFields.PrevAction.Name);
            EarliestStartDate = VNDataRow.GetD(row, DtsFields.EarliestStartDate.Name);
            Command = VNDataRow.Get(row, DtsFields.Command.Name);
            EmailTo = VNDataRow.Get(row, DtsFields.EmailTo.Name);
            EmailFrom = VNDataRow.Get(row, DtsFields.EmailFrom.Name);
            EmailCc = VNDataRow.Get(row, DtsFields.EmailCc.Name);
            EmailSubject = VNDataRow.Get(row, DtsFields.EmailSubject.Name);
            EmailBody = VNDataRow.Get(row, DtsFields.EmailBody.Name);
            EmailBodyIsHTML = VNDataRow.GetB(row, DtsFields.EmailBodyIsHTML.Name);
            TemplateTicketID = VNDataRow.GetL(row, DtsFields.TemplateTicketID.Name);
            TicketDefaultValues = VNDataRow.Get(row, DtsFields.TicketDefaultValues.Name);
            // A missing or null nADTask casts to 0, which has no ADTaskEnum name because the enum
            // starts at 1.
            ADTask = (ADTaskEnum)VNDataRow.GetL(row, DtsFields.ADTask.Name);
            ADUserName = VNDataRow.Get(row, DtsFields.ADUserName.Name);
            ADOU = VNDataRow.Get(row, DtsFields.ADOU.Name);
            ADGroup = VNDataRow.Get(row, DtsFields.ADGroup.Name);
            ADPassword = VNDataRow.Get(row, DtsFields.ADPassword.Name);
            ADHomeDirectory = VNDataRow.Get(row, DtsFields.ADHomeDirectory.Name);
            EmployeeID = VNDataRow.GetL(row, DtsFields.EmployeeID.Name);
            // Read under its alias because the action record has its own nStatus column
            // (DtsFields.Status), which a.* brings into the same row.
            ExecStatus = (ExecutionStatus)VNDataRow.GetL(row, "nExecStatus");
            // A null time from the queue becomes DateTime.MinValue here, and Save writes MinValue
            // back as null.
            ExecStart = VNDataRow.GetD(row, "dExecStart");
            ExecEnd = VNDataRow.GetD(row, "dExecEnd");
            TicketID = VNDataRow.GetL(row, "nTicketID");
            TicketState = VNDataRow.Get(row, "tTicketState");
            TicketOwner = VNDataRow.Get(row, "tTicketOwner");
        }

        public int ID { get; private set; }
        public ActionTypeEnum ActionType { get; private set; }
        public int PrevAction { get; private set; }
        /// <summary>When the action may start (MinValue: at once).</summary>
        public DateTime EarliestStartDate { get; private set; }
        public int EmployeeID { get; private set; }
        public string Command { get; private set; }
        public string EmailTo { get; set; }
        public string EmailFrom { get; set; }
        public string EmailCc { get; set; }
        public string EmailSubject { get; set; }
        public string EmailBody { get; set; }
        public bool EmailBodyIsHTML { get; private set; }
        public int TemplateTicketID { get; private set; }
        /// <summary>The values of a new ticket, "field=value" pairs joined with ';'.</summary>
        public string TicketDefaultValues { get; private set; }
        public ADTaskEnum ADTask { get; private set; }
        public string ADUserName { get; private set; }
        public string ADOU { get; private set; }
        public string ADGroup { get; private set; }
        public string ADPassword { get; private set; }
        public string ADHomeDirectory { get; private set; }

        /// <summary>
        /// Unlike the record values these are settable, and they are the only values Save writes
        /// back.
        /// </summary>
        public ExecutionStatus ExecStatus { get; set; }
        public DateTime ExecStart { get; set; }
        public DateTime ExecEnd { get; set; }
        public int TicketID { get; set; }
        public string TicketState { get; set; }
        public string TicketOwner { get; set; }

        /// <summary>Saves the execution state to the action's row of tblActionExec; false when it could not be written.</summary>
        public bool Save(CMqDataStore actionsDB)
        {
            var sql = new SQLStatementBuilder();
            sql.Start_Update(TBL_ACTION_EXEC);
            sql.AddUpdateSet("nStatus", (int)ExecStatus);
            // MinValue stands for no time, so it is stored as null; read back through VNDataRow it
            // becomes MinValue again, so the round trip is stable.
            sql.AddUpdateSet("dExecStart", ExecStart == DateTime.MinValue ? (object)null : ExecStart);
            sql.AddUpdateSet("dExecEnd", ExecEnd == DateTime.MinValue ? (object)null : ExecEnd);
            sql.AddUpdateSet("nTicketID", TicketID);
            sql.AddUpdateSet("tTicketState", TicketState);
            sql.AddUpdateSet("tTicketOwner", TicketOwner);
            // The row is matched by action ID; AddToBeExecuted keeps at most one queue row per
            // action.
            sql.AddEqualCondition("nActionID", ID);
            // Returns true only when exactly one row changed, and false, for example, when the
            // action has no queue row.
            return new VNDataStore(actionsDB).ExecuteNonQuery(sql) == 1;
        }
    }

    /// <summary>The queued actions (the rows of tblActionExec with their actions' records), in the order they were queued.</summary>
    public class MqActionCol : IEnumerable<VNAction>
    {
        private readonly List<VNAction> _actions = new List<VNAction>();

        /// <summary>Loads the queued actions that meet a SQL condition on their records ("" for all).</summary>
        public void Load(string filter, VNDataStore actions, VNDataStore users)
        {
            // The filter is inserted as given after WHERE, so it may name columns of either alias:
            // a for the records or e for the queue. Ordering by dQueued and then nActionID gives
            // queue order, with a fixed tie-break for actions queued at the same moment.
            string sql = "SELECT a.*, e.[nStatus] AS [nExecStatus], e.[dExecStart], e.[dExecEnd], e.[nTicketID], e.[tTicketState], e.[tTicketOwner] FROM ["
                + VNAction.TBL_ACTION_EXEC + "] e INNER JOIN [" + VNProject.TBL_RECORDS + "] a ON a.[nID]=e.[nActionID]"
                + (string.IsNullOrEmpty(filter) ? "" : " WHERE " + filter) + " ORDER BY e.[dQueued], e.[nActionID]";
            // The list is cleared first, so a second Load replaces the actions rather than adding
            // to them.
            _actions.Clear();
            foreach (DataRow row in actions.ExecuteQuery(sql).Tables[0].Rows)
            {
                _actions.Add(new VNAction(row));
            }
        }

        public bool Exists(int actionID)
        {
            // A linear search that finds only actions from the last Load.
            return _actions.Any(a => a.ID == actionID);
        }

        public VNAction Item(int actionID)
        {
            // Returns null when the ID is not among the loaded actions.
            return _actions.FirstOrDefault(a => a.ID == actionID);
        }

        public IEnumerator<VNAction> GetEnumerator()
        {
            return _actions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Queues actions to run: a Waiting row of tblActionExec for each action not queued before.</summary>
    public class ExecutableActions
    {
        /// <summary>What starting an action does: only log what it would do, run it, or both (Full: run it).</summary>
        public enum ExecuteMode
        {
            ExecuteModeValidateOnly = 1,
            ExecuteActionsOnly = 2, Full = 2,
            ExecuteModeBoth = 3
        }

        private readonly MqCensusSessionCore _session;

        public ExecutableActions(MqCensusSessionCore session)
        {
            _session = session;
        }

        private VNDataStore Actions
        {
            // Looked up through the session on each use, so it always returns the Actions
            // project's cenDat store as the session currently holds it.
            get { return _session.Projects.Get(VNProject.ProjTemplate.Actions).DataStore(VNDataStore.DataStoreType.cenDat); }
        }

        public void AddToBeExecuted(int[] actionIDs)
        {
            // The table is read once, and RecordExists is checked for each ID as the loop reaches
            // it.
            DBTable queue = Actions.GetTable(VNAction.TBL_ACTION_EXEC);
            // Distinct drops repeated IDs and RecordExists skips actions already in the queue, so
            // no action gets a second row. For example, with [5, 5, 7] and 7 already queued, only
            // one row is inserted, for 5.
            foreach (int id in actionIDs.Distinct().Where(id => !queue.RecordExists(id, "nActionID")))
            {
                var sql = new SQLStatementBuilder();
                sql.Start_Insert(VNAction.TBL_ACTION_EXEC);
                sql.AddInsertField("nActionID", id);
                // Every new row starts as Waiting, and its dQueued sets its place in
                // MqActionCol.Load's order.
                sql.AddInsertField("nStatus", (int)VNAction.ExecutionStatus.Waiting);
                sql.AddInsertField("dQueued", DateTime.Now);
                Actions.ExecuteNonQuery(sql);
                MqEventLog.LogInformation("Queued action " + id);
            }
        }

        /// <summary>
        /// Queues the resource's actions for the status that are of the event type, and marks the
        /// resource as on its way there (Provisioning or DeProvisioning).
        /// </summary>
        public void AddToBeExecuted(int resourceID, int resourceStatus, actionEventType type)
        {
            var resource = new Asset(_session.Projects.Get(VNProject.ProjTemplate.Assets), resourceID);
            // These are the actions the asset defines for the status; the query below narrows them
            // to the requested event type.
            int[] ids = resource.GetDefinedActionIDs(resourceStatus);
            if (ids.Length > 0)
            {
                var sql = new SQLStatementBuilder();
                // Selects from the Actions project's records those of the IDs whose Event_Type
                // matches; for deprovisioning, that is only actions with Event_Type 2.
                sql.Select(DBTable.DEFAULT_FLD_ID, VNProject.TBL_RECORDS);
                sql.AddINCondition(DBTable.DEFAULT_FLD_ID, ids);
                sql.AddEqualCondition(VNAction.DtsFields.EventType.Name, (int)type);
                // A null result is treated as no IDs, so AddToBeExecuted then inserts nothing.
                AddToBeExecuted(Actions.Execute_GetIDs(sql) ?? new int[0]);
            }
            // Runs even when no action was queued, so the resource still moves to DeProvisioning
            // (3) for a deprovisioning event and to Provisioning (1) otherwise.
            resource.SetProvisioningStatus((int)(type == actionEventType.deprovisioning ? Resource.Status.DeProvisioning : Resource.Status.Provisioning));
        }

        public void AddToBeExecuted(int resourceID, int resourceStatus, VNAction.EventTypeEnum type)
        {
            // The two enums share the numbers 1 and 2, so the cast keeps the event.
            AddToBeExecuted(resourceID, resourceStatus, (actionEventType)type);
        }
    }

    /// <summary>
    /// The assets (resources) whose expiration date has passed: their deprovisioning actions are
    /// queued and they are on their way to DeProvisioned.
    /// </summary>
    public class ExpiredAssets
    {
        public void TriggerActions(MqCensusSessionCore session)
        {
            VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            Field expires = assets.Fields.GetField(Asset.DtsFields.Expiration_Date);
            Field status = assets.Fields.GetField(Asset.DtsFields.Provisioning_Status);
            // Without either field the query cannot be built, so nothing is queued.
            if (expires == null || status == null)
            {
                return;
            }
            var sql = new SQLStatementBuilder();
            // An asset counts as expired only when its expiration is earlier than the current
            // time.
            sql.AddLTCondition(expires.Name, DateTime.Now);
            // Requires a status that is null or not DeProvisioning or DeProvisioned. Queuing sets
            // DeProvisioning, so later runs skip the asset.
            sql.AndToAllWhere(SQLStatementBuilder.BracketColumn(status.Name) + " IS NULL OR " + SQLStatementBuilder.BracketColumn(status.Name)
                + " NOT IN (" + (int)Resource.Status.DeProvisioning + "," + (int)Resource.Status.DeProvisioned + ")");
            foreach (int id in assets.Records.GetIDs(sql))
            {
                MqEventLog.LogInformation("Asset " + id + " has expired");
                // Passes DeProvisioned as the status, so the queued actions are those the asset
                // defines for DeProvisioned, limited to deprovisioning events.
                new ExecutableActions(session).AddToBeExecuted(id, (int)Resource.Status.DeProvisioned, actionEventType.deprovisioning);
            }
        }
    }

    /// <summary>Makes records from template records of a project.</summary>
    public class DtsRecordTemplate
    {
        private readonly VNProject _project;

        public DtsRecordTemplate(VNProject project)
        {
            _project = project;
        }

        /// <summary>A new record with the template's values and, over them, the values given; its ID (0 when none was made).</summary>
        public int CreateRecord(int templateID, FieldValueCollection values)
        {
            DtsRecord template = _project.Records.GetRecord(templateID);
            if (template == null)
            {
                // A 0 result tells the caller that no template was found and no record was made.
                return 0;
            }
            var record = new FieldValueCollection(_project);
            // Copies every field of the project except the ID field, so the new record gets its
            // own ID rather than the template's.
            record.Add(template.GetFieldValues(_project.Fields.Where(f => f.Name != DBTable.DEFAULT_FLD_ID).Select(f => f.ID).ToArray()).List);
            // The given values are added after the template's so they stand over them; an empty
            // collection gives a plain copy of the template.
            record.Add(values.List);
            return _project.Records.Create(record);
        }
    }

    /// <summary>
    /// Puts the values of an action's record in place of the macros of a text: %name% stands
    /// for the field of that column name or caption; other text is left as it is.
    /// </summary>
    public class MqMacroHelper
    {
        /// <summary>
        /// A macro is one or more characters other than % between two % signs, so "%%" is never a
        /// macro and a lone % pairs with the next % it meets. For example, in "Dear %tName%" the
        /// name looked up is tName.
        /// </summary>
        private static readonly Regex Macro = new Regex("%([^%]+)%");

        public string ResolveMacros(string text, bool htmlEncode, int actionID, CMqProject actionsProject, IMqCenApp cenApp)
        {
            // The project is reached by casting actionsProject.Record to ProjectRecordsMgr, which
            // throws InvalidCastException for any other type.
            DtsRecord action = ((ProjectRecordsMgr)actionsProject.Record).Project.Records.GetRecord(actionID);
            // When no action with that ID is found, the text is returned with its macros
            // unresolved.
            return action == null ? text : Resolve(text, action, htmlEncode);
        }

        internal static string Resolve(string text, DtsRecord record, bool htmlEncode)
        {
            // Null text is treated as empty, so the result is never null.
            return Macro.Replace(text ?? "", m =>
            {
                Field field = record.Project.Fields.GetField(m.Groups[1].Value, true);
                if (field == null)
                {
                    // An unknown name keeps the whole match, % signs included, so the macro stays
                    // in the text.
                    return m.Value;
                }
                string value = record.GetFieldValueS(field.ID);
                // Only the inserted field values are encoded; the text around them is returned as
                // given.
                return htmlEncode ? System.Web.HttpUtility.HtmlEncode(value) : value;
            });
        }
    }
}
