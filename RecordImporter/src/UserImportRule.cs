using CyneZo;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Writes the rows of a source table into the Users project as a rule maps them. A row's
    /// key is its value in the rule's unique column (else its mapped external ID, user name or
    /// email); a person with that key is updated, otherwise a new one is created, as the rule
    /// allows. The rule's default values fill what a row leaves empty, and the groups to add the
    /// people to join their Groups.
    /// </summary>
    public class UserImportRule : IRecordImporter
    {
        private readonly MqCensusSessionCore _session;

        public UserImportRule(MqCensusSessionCore session, ImportRule rule)
        {
            _session = session;
            ImpRuleDefinition = rule;
        }

        public ImportRule ImpRuleDefinition { get; private set; }

        /// <summary>Whether rows without an e-mail are left out.</summary>
        public bool SkipIfNoEmail { get; set; }

        /// <summary>Drops the values given to this run's records so far (the rule's stored defaults stay).</summary>
        public void Reset()
        {
            ImpRuleDefinition.DefaultValues.Clear();
        }

        /// <summary>How an outside system's objects become rows (which are admitted, how values convert).</summary>
        public IImportRecordConverter CustomConverter { get; set; }

        /// <summary>Imports one page of an outside system's objects, made into rows by the custom converter.</summary>
        public void SyncPage<T>(IList<T> page, string[] addToGroups)
        {
            Import(new ImportToDataTableConverter(CustomConverter).Convert(page, ImpRuleDefinition), addToGroups);
        }

        public void Import(DataTable records, string[] addToGroups)
        {
            VNProject users = _session.Projects.GetUsersProject();
            var allowed = (ImportRule.ImportNewItemsAndSyncEnum)ImpRuleDefinition.ImportNewItemsAndSync;
            foreach (DataRow row in records.Rows)
            {
                ImpRuleDefinition.TotalProcessed++;
                try
                {
                    var mapped = new MappedDataRow(ImpRuleDefinition.MappedFields, row);
                    FieldValueCollection values = users.FieldValuesToSave();
                    values.Load(mapped.VNDataRow, ImpRuleDefinition.MappedFields);
                    // The rule's defaults fill what the row leaves empty.
                    values.Add(ImpRuleDefinition.GetDefaultValues(users).List.Where(d => values.List.All(v => v.ID != d.ID)).ToList());
                    values.Add(UserAccount.DtsFields.Last_Imported_Date, DateTime.Now);
                    string[] keys = ImpRuleDefinition.UniqueFields != ""
                        ? new[] { mapped.Get(ImpRuleDefinition.UniqueFields) }
                        : new[] { mapped.Get(UserAccount.DtsFields.ExternalID), mapped.Get(UserAccount.DtsFields.UserName), mapped.Get(UserAccount.DtsFields.Email_1) };
                    UserAccount user = keys.Select(k => _session.UserAccounts.FirstWithAnyKey(k, false)).FirstOrDefault(u => u != null);
                    if (addToGroups != null && addToGroups.Length > 0)
                    {
                        var groups = new MultiChoiceValues(user?.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Groups));
                        groups.Values.AddRange(addToGroups.Where(g => !groups.Values.Contains(g)));
                        values.Add(UserAccount.DtsFields.Groups, groups.GetValue());
                    }
                    string name = values.GetValueS(UserAccount.DtsFields.Full_Name) + " (" + keys.FirstOrDefault(k => k != "") + ")";
                    if (SkipIfNoEmail && values.GetValueS(UserAccount.DtsFields.Email_1) == "")
                    {
                        ImpRuleDefinition.Logger.LogInformation("Skipped " + name + ": no e-mail.", MqEventLog.EventLogLevel.Debug);
                        continue;
                    }
                    if (user != null)
                    {
                        if (allowed == ImportRule.ImportNewItemsAndSyncEnum.CreateOnly)
                        {
                            ImpRuleDefinition.Logger.LogInformation("Skipped " + name + ": the rule does not update people.", MqEventLog.EventLogLevel.Debug);
                        }
                        else if (user.DtsRecUser.Update(values, false))
                        {
                            ImpRuleDefinition.TotalSynchronized++;
                            ImpRuleDefinition.Logger.LogInformation("Updated " + name + ", ID " + user.ID, MqEventLog.EventLogLevel.Debug);
                        }
                        else
                        {
                            ImpRuleDefinition.TotalErrors++;
                            ImpRuleDefinition.Logger.LogInformation("Could not update " + name + ": " + users.DataStore(VNDataStore.DataStoreType.cenDat).LastErrorMessage, MqEventLog.EventLogLevel.ErrorsOnly);
                        }
                    }
                    else if (allowed == ImportRule.ImportNewItemsAndSyncEnum.SyncOnly)
                    {
                        ImpRuleDefinition.Logger.LogInformation("Skipped " + name + ": the rule does not create people.", MqEventLog.EventLogLevel.Debug);
                    }
                    else
                    {
                        int id = users.Records.Create(values);
                        if (id > 0)
                        {
                            ImpRuleDefinition.TotalAdded++;
                            ImpRuleDefinition.Logger.LogInformation("Added " + name + ", ID " + id, MqEventLog.EventLogLevel.Debug);
                        }
                        else
                        {
                            ImpRuleDefinition.TotalErrors++;
                            ImpRuleDefinition.Logger.LogInformation("Could not add " + name + ": " + users.DataStore(VNDataStore.DataStoreType.cenDat).LastErrorMessage, MqEventLog.EventLogLevel.ErrorsOnly);
                        }
                    }
                }
                catch (Exception e)
                {
                    ImpRuleDefinition.TotalErrors++;
                    MqEventLog.LogError(e);
                }
            }
        }
    }
}
