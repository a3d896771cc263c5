using CyneZo;
using MqCenCore;
using MqUtilsNET;
using System.Data;

namespace MqRulesNET
{
    /// <summary>
    /// A business rule of a project (tblRules of its definitions store) and its actions
    /// (tblRuleActions, by nOrder): each sets a field of the record to a value.
    /// </summary>
    public class MqRule
    {
        private readonly VNProject _project;

        /// <summary>A rule of the project; the session is the project's own.</summary>
        public MqRule(MqCensusSessionCore session, VNProject project)
        {
            _project = project;
        }

        public int ID { get; set; }

        /// <summary>Takes the rule's actions on the record (nothing for a record that is not there).</summary>
        public void ExecuteActions(int recordID)
        {
            DtsRecord record = _project.Records.GetRecord(recordID);
            if (record == null)
            {
                MqEventLog.LogWarning("MqRule.ExecuteActions, no record " + recordID + " in " + _project.Name);
                return;
            }
            var sql = new SQLStatementBuilder();
            sql.SelectAll("tblRuleActions");
            sql.AddEqualCondition("nRuleID", ID);
            sql.Sort("nOrder");
            FieldValueCollection values = record.FieldValuesToSave();
            foreach (DataRow action in _project.DataStore(VNDataStore.DataStoreType.cenDef).ExecuteQuery(sql).Tables[0].Rows)
            {
                Field field = _project.Fields.GetField(VNDataRow.GetL(action, "nFieldID"));
                if (field != null)
                {
                    values.Add(field, VNDataRow.Get(action, "tValue"));
                }
            }
            MqEventLog.LogInformation("MqRule " + ID + " sets " + values.Count + " fields of record " + recordID + " in " + _project.Name);
            record.Update(values);
        }
    }
}
