using CyneZo;
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// One record of a project, read when it is made. A choice field reads as the name of its
    /// value, or as the value's ID with GetChoiceFieldValueAsID.
    /// </summary>
    public class DtsRecord
    {
        private DataRow _row;

        public DtsRecord(MqCensusSessionCore session, VNProject project, int id)
        {
            Session = session;
            Project = project;
            ID = id;
            Load();
        }

        public MqCensusSessionCore Session { get; private set; }
        public VNProject Project { get; private set; }
        public int ID { get; private set; }
        public bool GetChoiceFieldValueAsID { get; set; }

        internal bool Exists
        {
            get { return _row != null; }
        }

        /// <summary>Whether the record is among those the saved query selects (false for no query).</summary>
        public bool InQuery(VNQuery query)
        {
            if (query == null)
            {
                return false;
            }
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(DBTable.DEFAULT_FLD_ID, ID);
            sql.AndToAllWhere(query.ConditionExpressions.ToString());
            return Project.Records.GetCount(sql) > 0;
        }

        private void Load()
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll(VNProject.TBL_RECORDS);
            sql.AddEqualCondition(DBTable.DEFAULT_FLD_ID, ID);
            _row = Project.DataStore(VNDataStore.DataStoreType.cenDat).GetRow(sql)?.DataRow;
        }

        public object GetFieldValue(Field field)
        {
            return field == null || !VNDataRow.ColumnExists(_row, field.Name) ? null : _row[field.Name];
        }

        public object GetFieldValue(DeclaredDtsField field)
        {
            return GetFieldValue(Project.Fields.GetField(field));
        }

        public object GetFieldValue(int fieldID)
        {
            return GetFieldValue(Project.Fields.GetField(fieldID));
        }

        public string GetFieldValueS(int fieldID)
        {
            Field field = Project.Fields.GetField(fieldID);
            object value = GetFieldValue(field);
            if (field != null && field.DataType == DataType.SingleChoice && !GetChoiceFieldValueAsID && !MqCenUtils.IsNullOrEmpty(value))
            {
                return field.ChoiceValues.GetName(MqCenUtils.IfNullL(value));
            }
            return MqCenUtils.IfNull(value);
        }

        public string GetFieldValueS(DeclaredDtsField field)
        {
            return GetFieldValueS(field.ID);
        }

        public int GetFieldValueL(DeclaredDtsField field)
        {
            return MqCenUtils.IfNullL(GetFieldValue(field));
        }

        public MultiChoiceValues GetFieldValueMC(DeclaredDtsField field)
        {
            return new MultiChoiceValues(MqCenUtils.IfNull(GetFieldValue(field)));
        }

        public DateTime GetFieldValueD(DeclaredDtsField field)
        {
            return MqCenUtils.IfNullDate(GetFieldValue(field));
        }

        public decimal GetFieldValueC(DeclaredDtsField field)
        {
            return MqCenUtils.IfNullCurrency(GetFieldValue(field));
        }

        public FieldValueCollection GetFieldValues(params DeclaredDtsField[] fields)
        {
            return GetFieldValues(fields.Select(f => f.ID).ToArray());
        }

        public FieldValueCollection GetFieldValues(int[] fieldIDs)
        {
            var values = new FieldValueCollection(Project);
            foreach (int id in fieldIDs)
            {
                Field field = Project.Fields.GetField(id);
                if (field != null)
                {
                    values.Add(field, GetFieldValue(field));
                }
            }
            return values;
        }

        public FieldValueCollection FieldValuesToSave()
        {
            return new FieldValueCollection(Project);
        }

        /// <summary>Writes the values and reads the record again.</summary>
        public bool Update(FieldValueCollection values)
        {
            return Update(values, true);
        }

        /// <summary>
        /// Writes the values (with trackChanges, the changes of fields that keep history go to
        /// the record's history) and reads the record again; false when it could not be written.
        /// </summary>
        public bool Update(FieldValueCollection values, bool trackChanges)
        {
            bool written = Project.Records.Update(ID, values, trackChanges);
            Load();
            return written && Exists;
        }

        /// <summary>
        /// Writes the values as Update does; the results say why when it could not be written.
        /// (The project's business rules are MqRulesNET's, which its callers run.)
        /// </summary>
        public bool Update(FieldValueCollection values, bool trackChanges, bool runRules, out UpdatableDtsRecord.UpdateResults results)
        {
            bool written = Update(values, trackChanges);
            results = new UpdatableDtsRecord.UpdateResults { Message = written ? "" : "Record " + ID + " could not be saved" };
            return written;
        }

        /// <summary>The record's revision: its field 33 (Revision), 1 for a record that has none yet.</summary>
        public int GetRevision()
        {
            int revision = MqUtilsNET.MqCenUtils.IfNullL(GetFieldValue(33));
            return revision > 0 ? revision : 1;
        }

        /// <summary>The changes of the record's fields that keep history.</summary>
        public DtsRecHistory History
        {
            get { return new DtsRecHistory(this); }
        }

        public void UpdateField(int fieldID, object value)
        {
            var values = new FieldValueCollection(Project);
            values.Add(Project.Fields.GetField(fieldID), value);
            Update(values);
        }
    }
}
