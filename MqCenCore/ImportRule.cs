using CyneZo;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;

namespace MqCenCore
{
    /// <summary>
    /// A rule that imports records from an outside source: a configuration item whose Type is
    /// the kind of record and SourceType the system the data comes from. Its column mappings are
    /// the rows of tblFieldMap_ImpRule and its default values those of tblImpRuleDefaults (the
    /// installation's definitions store, nID = the rule). The counters of a run are kept here
    /// and written to the record with the log.
    /// </summary>
    public class ImportRule : ConfigurationItem
    {
        internal const string TBL_FIELD_MAP = "tblFieldMap_ImpRule";
        internal const string TBL_DEFAULTS = "tblImpRuleDefaults";
        internal const string TBL_GROUP_MAP = "tblGroupMap_ImpRule";

        /// <summary>The kinds of record a rule imports (a rule's Type).</summary>
        public enum ImportEntityType
        {
            Asset = 1,
            Users = 2, USERS = 2, User = 2,
            Configuration = 3
        }

        /// <summary>The systems a rule imports from (a rule's SourceType).</summary>
        public enum SourceSystemType
        {
            Azure = 1,
            JAMF = 2,
            OneRoster = 3,
            PowerSchool = 4,
            GOOGLE = 5, Gsuite = 5, GoogleDirectory = 5,
            Excel = 6
        }

        /// <summary>The integrations an installation has one of: their records in the Configuration project.</summary>
        public enum Types
        {
            MS_Azure_Integration = 59
        }

        /// <summary>Whether a run may create new records, update matched ones, or both (Default: the rule's setting).</summary>
        public enum ImportNewItemsAndSyncEnum
        {
            Default = 0,
            CreateAndSync = 1,
            SyncOnly = 2,
            CreateOnly = 3
        }

        private List<MappedField> _mappedFields;

        public ImportRule(MqCensusSessionCore session) : base(session)
        {
        }

        public ImportLog Logger { get; } = new ImportLog();
        /// <summary>The values given to every record imported from now on, for this run (beside the stored ones).</summary>
        public List<ImportRuleDefault> DefaultValues { get; } = new List<ImportRuleDefault>();
        public int TotalProcessed { get; set; }
        public int TotalAdded { get; set; }
        public int TotalSynchronized { get; set; }
        public int TotalErrors { get; set; }

        public string Name
        {
            get { return DtsRecord.GetFieldValueS(DtsFields.Name); }
        }

        public new bool Enabled
        {
            get { return DtsRecord.GetFieldValueL(DtsFields.Enabled) != 0; }
        }

        public ImportEntityType EntityType
        {
            get { return (ImportEntityType)DtsRecord.GetFieldValueL(DtsFields.Type); }
        }

        public SourceSystemType SourceSystem
        {
            get { return (SourceSystemType)DtsRecord.GetFieldValueL(DtsFields.SourceType); }
        }

        /// <summary>The source, as imported records store it in their source type.</summary>
        public int ImportSource
        {
            get { return (int)SourceSystem; }
        }

        public string TenantID
        {
            get { return DtsRecord.GetFieldValueS(DtsFields.TenantID); }
        }

        public string ClientID
        {
            get { return DtsRecord.GetFieldValueS(DtsFields.ClientID); }
        }

        public string SecretKey
        {
            get { return DtsRecord.GetFieldValueS(DtsFields.SecretKey); }
        }

        public string ServiceURL
        {
            get { return DtsRecord.GetFieldValueS(DtsFields.ServiceURL); }
        }

        /// <summary>What the source is asked for (for Google: its OUs, as a multi-choice value).</summary>
        public string Source_Filter_1
        {
            get { return DtsRecord.GetFieldValueS(DtsFields.Source_Filter_1); }
        }

        /// <summary>A query the source applies on its side.</summary>
        /// <summary>The record's second source filter, or the one set on this rule object for a run (not saved).</summary>
        public string Source_Filter_2
        {
            get { return _sourceFilter2 ?? DtsRecord.GetFieldValueS(DtsFields.Source_Filter_2); }
            set { _sourceFilter2 = value; }
        }

        private string _sourceFilter2;

        public bool SyncUsers
        {
            get { return DtsRecord.GetFieldValueL(DtsFields.SyncUsers) != 0; }
        }

        /// <summary>Whether the fields people edit at the source (user, tag, location, notes) are imported.</summary>
        public YesNo.Values SyncCustomFields
        {
            get { return (YesNo.Values)DtsRecord.GetFieldValueL(DtsFields.SyncCustomFields); }
        }

        /// <summary>When the rule runs: its schedule is its own record.</summary>
        public ScheduledTask ScheduledTask
        {
            get { return new ScheduledTask(Session) { ID = ID }; }
        }

        public ScheduledTask GetScheduledTask()
        {
            return ScheduledTask;
        }

        /// <summary>Whether the rule's schedule is due.</summary>
        public bool IsTimeToRun()
        {
            return ScheduledTask.IsTimeToRun();
        }

        /// <summary>The source columns the rule maps.</summary>
        public List<string> GetExternalFieldNamesList()
        {
            return MappedFields.Select(m => m.ExternalFieldName).ToList();
        }

        /// <summary>The source's groups and OUs whose members join groups of the installation.</summary>
        public MappedGroupCollection MappedGroups
        {
            get { return new MappedGroupCollection(Session, ID); }
        }

        /// <summary>The most records a run processes (0: no limit).</summary>
        public int MaxToProcess
        {
            get { return DtsRecord.GetFieldValueL(DtsFields.MaximumItems); }
        }

        /// <summary>The source column whose value identifies a record.</summary>
        public string UniqueFields
        {
            get { return DtsRecord.GetFieldValueS(DtsFields.UniqueFields); }
        }

        public int ImportNewItemsAndSync
        {
            get { return DtsRecord.GetFieldValueL(DtsFields.ImportNewItemsAndSync); }
        }

        public bool AllowUpdateFromImportSource
        {
            get { return DtsRecord.GetFieldValueL(DtsFields.AllowUpdateFromImportSource) != 0; }
        }

        /// <summary>The organization the imported records belong to (null for none); setting it saves it.</summary>
        public OrganizationAccount Organization
        {
            get
            {
                int id = DtsRecord.GetFieldValueL(DtsFields.Organization);
                return id > 0 ? new OrganizationAccount(Session, id) : null;
            }
            set
            {
                FieldValueCollection values = DtsRecord.FieldValuesToSave();
                values.Add(DtsFields.Organization, value?.ID);
                DtsRecord.Update(values);
            }
        }

        /// <summary>How source columns map to fields, in the order of the rows.</summary>
        public List<MappedField> MappedFields
        {
            get
            {
                if (_mappedFields == null)
                {
                    var sql = new SQLStatementBuilder();
                    sql.SelectAll(TBL_FIELD_MAP);
                    sql.AddEqualCondition("nID", ID);
                    _mappedFields = Session.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>()
                        .Select(row => new MappedField(Session, ID, row)).ToList();
                }
                return _mappedFields;
            }
        }

        /// <summary>The values the rule gives every record it imports into the project.</summary>
        public FieldValueCollection GetDefaultValues(VNProject project)
        {
            var values = new FieldValueCollection(project);
            var sql = new SQLStatementBuilder();
            sql.SelectAll(TBL_DEFAULTS);
            sql.AddEqualCondition("nID", ID);
            foreach (DataRow row in Session.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(sql).Tables[0].Rows)
            {
                Field field = project.Fields.GetField(VNDataRow.GetL(row, "nFieldID"));
                if (field != null)
                {
                    values.Add(field, VNDataRow.Get(row, "tValue"));
                }
            }
            foreach (ImportRuleDefault added in DefaultValues.Where(a => project.Fields.Exists(a.FieldID)))
            {
                values.Add(project.Fields.GetField(added.FieldID), added.DefaultValue);
            }
            return values;
        }

        /// <summary>A value the rule gives every record it imports from now on, for this run only.</summary>
        public void AddDefaultValue(DeclaredDtsField field, string value)
        {
            DefaultValues.RemoveAll(a => a.FieldID == field.ID);
            DefaultValues.Add(new ImportRuleDefault { FieldID = field.ID, DefaultValue = value });
        }

        /// <summary>Starts a run: the counters are reset and, with markRunStart, the run's start is saved as its last run.</summary>
        public void InitializeImport(bool markRunStart = true)
        {
            TotalProcessed = TotalAdded = TotalSynchronized = TotalErrors = 0;
            Logger.Clear();
            if (markRunStart)
            {
                FieldValueCollection values = DtsRecord.FieldValuesToSave();
                values.Add(DtsFields.LastRun, DateTime.Now);
                DtsRecord.Update(values);
            }
        }

        /// <summary>Adds the run's counters to the values saved in the log's counter fields (log 1 or 2).</summary>
        public void SetImportProgressFields(FieldValueCollection saveFlds, int logNumber)
        {
            saveFlds.Add(logNumber == 2 ? DtsFields.Total_Processed2 : DtsFields.Total_Processed, TotalProcessed);
            saveFlds.Add(logNumber == 2 ? DtsFields.Total_Added2 : DtsFields.Total_Added, TotalAdded);
            saveFlds.Add(logNumber == 2 ? DtsFields.Total_Synchronized2 : DtsFields.Total_Synchronized, TotalSynchronized);
        }

        /// <summary>
        /// Appends what the logger holds to the record's log (Log, or Log2 for log 2) and saves it
        /// with the other values given; the logger is then empty.
        /// </summary>
        public void CommitLog(int logNumber = 1, FieldValueCollection saveFlds = null)
        {
            DtsRecord record = DtsRecord;
            FieldValueCollection values = record.FieldValuesToSave();
            // The values may have been gathered in another project's collection: each goes to
            // the rule's field of its ID.
            foreach (FieldValue value in saveFlds?.List ?? new List<FieldValue>())
            {
                Field field = record.Project.Fields.GetField(value.ID);
                if (field != null)
                {
                    values.Add(field, value.Value);
                }
            }
            if (Logger.Text.Length > 0)
            {
                DeclaredDtsField log = logNumber == 2 ? DtsFields.Log2 : DtsFields.Log;
                values.Add(log, record.GetFieldValueS(log) + Logger.Text);
            }
            Logger.Clear();
            if (values.Count > 0)
            {
                record.Update(values);
            }
        }

        public void FinalizeImport(EImportLogType logType)
        {
            FinalizeImport((int)logType);
        }

        /// <summary>Saves the time of the run and the counters of the log (1 or 2).</summary>
        public void SetLastRunData(int logNumber)
        {
            FieldValueCollection values = DtsRecord.FieldValuesToSave();
            SetImportProgressFields(values, logNumber);
            values.Add(DtsFields.LastRun, DateTime.Now);
            DtsRecord.Update(values);
        }

        /// <summary>Ends a run: the counters and the time of the run are saved with the log.</summary>
        public void FinalizeImport(int logNumber)
        {
            FieldValueCollection values = DtsRecord.FieldValuesToSave();
            SetImportProgressFields(values, logNumber);
            values.Add(DtsFields.LastRun, DateTime.Now);
            Logger.LogInformation(DateTime.Now + ": Processed " + TotalProcessed + ", added " + TotalAdded + ", synchronized "
                + TotalSynchronized + ", errors " + TotalErrors + ".", MqEventLog.EventLogLevel.ErrorsOnly);
            CommitLog(logNumber, values);
        }

        /// <summary>
        /// When a run of the rule (which imports into the project) last finished: the newest
        /// time its counters were saved, from their history, or else its last run.
        /// </summary>
        public DateTime GetLastCompletedImportTS(VNProject project, bool fromHistory)
        {
            if (!fromHistory)
            {
                return DtsRecord.GetFieldValueD(DtsFields.LastRun);
            }
            DtsRecHistoryChange processed = DtsRecord.History.LastChange(DtsFields.Total_Processed);
            DtsRecHistoryChange processed2 = DtsRecord.History.LastChange(DtsFields.Total_Processed2);
            return new[] { processed?.TimeStamp ?? DateTime.MinValue, processed2?.TimeStamp ?? DateTime.MinValue }.Max();
        }

        /// <summary>Where a run starts when its caller does not say: the last asset the rule imported (MinValue: everything).</summary>
        public DateTime GetTimestampToImportFrom(VNProject project, ImportProcessParameters parameters)
        {
            return LastTSRecordImported_Assets(project);
        }

        /// <summary>How many assets of the project the rule imported since then.</summary>
        public int CountImportedSince_Assets(VNProject project, DateTime since)
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(Asset.DtsFields.IntegrationSource, ID);
            sql.AddGTCondition(Asset.DtsFields.Last_Imported_Date.Name, since.AddTicks(-1));
            return project.Records.GetCount(sql);
        }

        /// <summary>When the rule last imported an asset into the project (MinValue for never).</summary>
        public DateTime LastTSRecordImported_Assets(VNProject project)
        {
            Field imported = project.Fields.GetField(Asset.DtsFields.Last_Imported_Date);
            Field source = project.Fields.GetField(Asset.DtsFields.IntegrationSource);
            if (imported == null || source == null)
            {
                return DateTime.MinValue;
            }
            var sql = new SQLStatementBuilder();
            sql.Select(imported.Name, VNProject.TBL_RECORDS, 1);
            sql.AddEqualCondition(source.Name, ID);
            sql.Sort(imported.Name, OrderDirection.Descending);
            return MqCenUtils.IfNullDate(project.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteScalar(sql));
        }
    }

    /// <summary>
    /// A configuration item that runs on a schedule: its last run is the record's LastRun.
    /// </summary>
    public class ScheduledTask : ConfigurationItem
    {
        /// <summary>A task the service runs: true when it ran, so that the run is recorded.</summary>
        public delegate bool ExecuteTask(MqCensusSessionCore session);

        public ScheduledTask(MqCensusSessionCore session) : base(session)
        {
        }

        /// <summary>The task of that record of the Configuration project.</summary>
        public ScheduledTask(VNProject configItemsProject, RecordIDs recordID) : base(configItemsProject.Session)
        {
            ID = (int)recordID;
        }

        /// <summary>Whether a run has been asked for now, whatever the interval says.</summary>
        public bool RunNow
        {
            get { return DtsRecord.GetFieldValueL(DtsFields.RunNow) == (int)YesNo.Values.Yes; }
        }

        /// <summary>A task with an interval is enabled; one without is not.</summary>
        public void SetEnabledFromInterval()
        {
            Enabled = IntervalInMinutes > 0 ? YesNo.Values.Yes : YesNo.Values.No;
        }

        /// <summary>Runs the task when it is enabled and due; a run that says it ran is recorded.</summary>
        public void ExecuteIfTimeToRun(ExecuteTask task)
        {
            if (Enabled == YesNo.Values.Yes && IsTimeToRun() && task(Session))
            {
                FinishRun();
            }
        }

        public DateTime LastRun
        {
            get { return DtsRecord.GetFieldValueD(DtsFields.LastRun); }
        }

        public int IntervalInMinutes
        {
            get { return DtsRecord.GetFieldValueL(DtsFields.IntervalInMinutes); }
        }

        /// <summary>Whether a run is due: asked for now, never run, or its interval has passed since the last run.</summary>
        public bool IsTimeToRun()
        {
            return RunNow || LastRun.AddMinutes(IntervalInMinutes) <= DateTime.Now;
        }

        /// <summary>Marks a run done now; a run asked for is no longer asked for.</summary>
        public void FinishRun()
        {
            FieldValueCollection values = DtsRecord.FieldValuesToSave();
            values.Add(DtsFields.LastRun, DateTime.Now);
            if (RunNow)
            {
                values.Add(DtsFields.RunNow, (int)YesNo.Values.No);
            }
            DtsRecord.Update(values);
        }
    }

    /// <summary>What a rule's run logs: written to the event log and kept for the rule's log field.</summary>
    public class ImportLog
    {
        private readonly StringBuilder _text = new StringBuilder();

        public int CurrentLogLevel
        {
            get { return (int)MqEventLog.CurrentLogLevel; }
        }

        public string Text
        {
            get { return _text.ToString(); }
        }

        /// <summary>Kept for the rule's log when the installation logs messages of that level.</summary>
        public void LogInformation(string message, MqEventLog.EventLogLevel level = MqEventLog.EventLogLevel.Information)
        {
            MqEventLog.LogInformation(message, level);
            if (level <= MqEventLog.CurrentLogLevel)
            {
                _text.AppendLine(message);
            }
        }

        public void Clear()
        {
            _text.Clear();
        }
    }

    /// <summary>The import rules: configuration items that have a Type.</summary>
    public static class ImportRuleCollection
    {
        /// <summary>The rules importing the entity from the system, by ID.</summary>
        public static List<ImportRule> Load(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceSystem, MqCensusSessionCore session)
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(ConfigurationItem.DtsFields.Type.Name, (int)entityType);
            sql.AddEqualCondition(ConfigurationItem.DtsFields.SourceType.Name, (int)sourceSystem);
            int[] ids = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records.GetIDs(sql);
            return ids.Select(id => new ImportRule(session) { ID = id }).ToList();
        }

        /// <summary>The installation's integration of that kind (null when there is none).</summary>
        public static ImportRule Get(ImportRule.Types type, MqCensusSessionCore session)
        {
            return Get((int)type, session);
        }

        /// <summary>The rule of that ID (null when there is none).</summary>
        public static ImportRule Get(int id, MqCensusSessionCore session)
        {
            var rule = new ImportRule(session) { ID = id };
            return rule.DtsRecord == null ? null : rule;
        }

        /// <summary>The first rule (lowest ID) importing the entity from the system (null for none).</summary>
        public static ImportRule GetFirst(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceSystem, MqCensusSessionCore session)
        {
            return Load(entityType, sourceSystem, session).FirstOrDefault();
        }

        public static List<ImportRule> LoadEnabled(ImportRule.ImportEntityType entityType, ImportRule.SourceSystemType sourceSystem, MqCensusSessionCore session)
        {
            return Load(entityType, sourceSystem, session).Where(r => r.Enabled).ToList();
        }
    }

    /// <summary>A value a rule gives the records it imports.</summary>
    public class ImportRuleDefault
    {
        public int FieldID { get; set; }
        public string DefaultValue { get; set; }
    }

    /// <summary>What an import run is to do, as the importer that starts it says.</summary>
    public class ImportProcessParameters
    {
        public ImportRule.ImportNewItemsAndSyncEnum ImportNewItemsAndSync { get; set; }
        /// <summary>Which of the rule's two logs (and counter sets) the run writes: 1 or 2.</summary>
        public int LogNumber { get; set; } = 1;
        public string FirstLogHeader { get; set; } = "";
        public bool ResetCountersOnStart { get; set; } = true;
        /// <summary>Whether pages a stopped run already processed are skipped.</summary>
        public bool UseImportContinuation { get; set; }
        /// <summary>How many items the run expects (0: estimated from the rule's last run).</summary>
        public int EstimatedTotalToProcess { get; set; }
        /// <summary>The fields an update may write (null: all).</summary>
        public List<int> OnlyImportTheseFields { get; set; }
        /// <summary>The window of changes the run asks the source for (MaxValue: not set).</summary>
        public DateTime ImportFromTS { get; set; } = DateTime.MaxValue;
        public DateTime ImportUntilTS { get; set; } = DateTime.MaxValue;
        /// <summary>Whether only items new at the source since ImportFromTS are asked for.</summary>
        public bool QueryNewEntitiesOnly { get; set; }
        /// <summary>The one item the run asks for ("" for all).</summary>
        public string ImportItemOnly { get; set; } = "";
    }

    /// <summary>
    /// A source column mapped to a field of the project a rule imports into: a row of
    /// tblFieldMap_ImpRule (or one made in memory for the rule).
    /// </summary>
    public class MappedField
    {
        public MappedField(MqCensusSessionCore session, int ruleID)
        {
            RuleID = ruleID;
        }

        internal MappedField(MqCensusSessionCore session, int ruleID, DataRow row) : this(session, ruleID)
        {
            FieldID = VNDataRow.GetL(row, "nFieldID");
            ExternalFieldName = VNDataRow.Get(row, "tExternalFieldName");
            InternalTableName = VNDataRow.Get(row, "tInternalTableName");
            Disabled = VNDataRow.GetB(row, "fDisabled");
            CreateChoiceValIfMissing = VNDataRow.GetB(row, "fCreateChoiceValIfMissing");
        }

        public int RuleID { get; private set; }
        public int FieldID { get; set; }
        public string ExternalFieldName { get; set; } = "";
        public string InternalTableName { get; set; } = "";
        public bool Disabled { get; set; }
        /// <summary>Whether a value the field's choice list lacks is added to it.</summary>
        public bool CreateChoiceValIfMissing { get; set; }
    }

    /// <summary>A source row read through a rule's mappings.</summary>
    public class MappedDataRow
    {
        private readonly List<MappedField> _mappedFields;

        public MappedDataRow(List<MappedField> mappedFields, DataRow row)
        {
            _mappedFields = mappedFields;
            VNDataRow = new VNDataRow(row);
        }

        public VNDataRow VNDataRow { get; private set; }

        /// <summary>The value of the column mapped to the field ("" when none is).</summary>
        public string Get(DeclaredDtsField field)
        {
            MappedField mapped = _mappedFields.FirstOrDefault(m => m.FieldID == field.ID);
            return mapped == null ? "" : VNDataRow.Get(mapped.ExternalFieldName);
        }

        public string Get(string column)
        {
            return VNDataRow.Get(column);
        }

        /// <summary>Puts the value in the column mapped to the field (none: nothing).</summary>
        public void Set(DeclaredDtsField field, string value)
        {
            MappedField mapped = _mappedFields.FirstOrDefault(m => m.FieldID == field.ID);
            if (mapped != null && VNDataRow.ColumnExists(VNDataRow.DataRow, mapped.ExternalFieldName))
            {
                VNDataRow.DataRow[mapped.ExternalFieldName] = value;
            }
        }
    }

    /// <summary>A group of the source (or an OU, its path starting with '/') mapped to a group of the installation.</summary>
    public class MappedEntity
    {
        public string ExternalName { get; set; } = "";
        public string InternalName { get; set; } = "";

        public bool IsOU
        {
            get { return ExternalName.StartsWith("/"); }
        }
    }

    /// <summary>A rule's mapped groups and OUs: the rows of tblGroupMap_ImpRule (nID = the rule).</summary>
    public class MappedGroupCollection
    {
        public MappedGroupCollection(MqCensusSessionCore session, int ruleID)
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll(ImportRule.TBL_GROUP_MAP);
            sql.AddEqualCondition("nID", ruleID);
            List = session.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(sql).Tables[0].Rows.Cast<DataRow>()
                .Select(row => new MappedEntity { ExternalName = VNDataRow.Get(row, "tExternalName"), InternalName = VNDataRow.Get(row, "tInternalName") }).ToList();
        }

        public List<MappedEntity> List { get; private set; }

        public bool AllExternalGroupsAreOUs()
        {
            return List.All(m => m.IsOU);
        }

        public IEnumerable<string> GetExternalOUs()
        {
            return List.Where(m => m.IsOU).Select(m => m.ExternalName);
        }

        public IEnumerable<string> GetExternalGroups()
        {
            return List.Where(m => !m.IsOU).Select(m => m.ExternalName);
        }

        /// <summary>The groups mapped to the source groups named (joined with ';').</summary>
        public string GetGroupsListFromExtGroups(List<string> externalGroups)
        {
            return Join(List.Where(m => !m.IsOU && externalGroups != null && externalGroups.Contains(m.ExternalName, StringComparer.OrdinalIgnoreCase)));
        }

        /// <summary>The groups mapped to the OU or to an OU above it (joined with ';').</summary>
        public string GetGroupsListFromOU(string ou)
        {
            string path = "/" + (ou ?? "").Trim('/') + "/";
            return Join(List.Where(m => m.IsOU && path.StartsWith(m.ExternalName.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)));
        }

        private static string Join(IEnumerable<MappedEntity> mapped)
        {
            return string.Join(MultiChoiceValues.DELIMITER.ToString(), mapped.Select(m => m.InternalName).Distinct());
        }
    }

    /// <summary>
    /// A log field of configuration items. A log longer than MAX_LENGTH is moved to a file in
    /// the record's folder for the field, and the field starts again empty.
    /// </summary>
    public class DtsField_Log
    {
        public const int MAX_LENGTH = 65536;

        private readonly Field _field;

        public DtsField_Log(Field field)
        {
            _field = field;
        }

        public void MoveToFileIfNeeded(DtsRecord record)
        {
            if (_field == null)
            {
                return;
            }
            string log = record.GetFieldValueS(_field.ID);
            if (log.Length <= MAX_LENGTH)
            {
                return;
            }
            string folder = new VNAttachment(record.Project) { ID = record.ID }.BasePath(_field.GID);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, _field.Name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log"), log);
            record.UpdateField(_field.ID, "");
        }
    }
}
