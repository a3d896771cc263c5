using CyneZo;
using System;
using MqUtilsNET;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// The records of a project: rows of its records table (tblDts) whose nID comes from the
    /// project's ID counter (IDGenerator, tblNextID of its definitions store).
    /// </summary>
    public class DtsRecordCollection
    {
        private readonly VNProject _project;

        internal DtsRecordCollection(VNProject project)
        {
            _project = project;
        }

        private VNDataStore Store
        {
            get { return _project.DataStore(VNDataStore.DataStoreType.cenDat); }
        }

        /// <summary>
        /// The record, or null when no record has that ID. A record is always read whole, so
        /// loadValues (which some callers pass as false) changes nothing.
        /// </summary>
        public DtsRecord GetRecord(int id, bool loadValues = true)
        {
            var record = new DtsRecord(_project.Session, _project, id);
            return record.Exists ? record : null;
        }

        /// <summary>The first record (lowest ID) whose field holds the value, or null.</summary>
        public DtsRecord GetRecord(DeclaredDtsField field, string value)
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(field.Name, value);
            int[] ids = GetIDs(sql);
            return ids.Length == 0 ? null : GetRecord(ids[0]);
        }

        public DtsRecord GetRecord(Field field, string value)
        {
            return GetRecord(new DeclaredDtsField(field.ID, field.Name), value);
        }

        /// <summary>The record imported with that ID from an outside system (its ExternalID), or null.</summary>
        public DtsRecord GetRecordWithExternalID(string externalID)
        {
            return GetRecord(Asset.DtsFields.ExternalID, externalID);
        }

        /// <summary>The first record (lowest ID) meeting the conditions (ChoiceTable.ID_NotFound for none).</summary>
        public int GetID(ConditionExpressionCollection conditions)
        {
            var sql = new SQLStatementBuilder();
            sql.AndToAllWhere(conditions.ToString());
            int[] ids = GetIDs(sql);
            return ids.Length == 0 ? ChoiceTable.ID_NotFound : ids[0];
        }

        public int GetCount(ConditionExpressionCollection conditions)
        {
            var sql = new SQLStatementBuilder();
            sql.AndToAllWhere(conditions.ToString());
            return GetCount(sql);
        }

        /// <summary>How many records meet the conditions and hold the value in the field.</summary>
        public int GetCountInQueryAndID(ConditionExpressionCollection conditions, DeclaredDtsField field, string value)
        {
            var sql = new SQLStatementBuilder();
            sql.AndToAllWhere(conditions.ToString());
            sql.AddEqualCondition(field, value);
            return GetCount(sql);
        }

        /// <summary>The IDs, in order, of the records the builder's conditions select.</summary>
        public int[] GetIDs(SQLStatementBuilder where)
        {
            where.Select(DBTable.DEFAULT_FLD_ID, VNProject.TBL_RECORDS);
            where.Sort(DBTable.DEFAULT_FLD_ID);
            return Store.Execute_GetIDs(where) ?? new int[0];
        }

        /// <summary>
        /// The records (by ID) whose value in one of the fields is the key, among those the
        /// additional condition selects ("" for all); the view names where the search is made.
        /// </summary>
        public int[] GetIDs(int viewID, int[] fieldIDs, string matchKey, string additionalWhere)
        {
            var sql = new SQLStatementBuilder();
            var fields = fieldIDs.Select(id => _project.Fields.GetField(id)).Where(f => f != null).ToList();
            if (fields.Count == 0)
            {
                return new int[0];
            }
            sql.AndToAllWhere(string.Join(" OR ", fields.Select(f =>
            {
                var one = new SQLStatementBuilder();
                one.AddEqualCondition(f.Name, matchKey);
                return "(" + one.WhereCondition + ")";
            })));
            sql.AndToAllWhere(additionalWhere);
            return GetIDs(sql);
        }

        /// <summary>The first of those records (0 for none).</summary>
        public int GetID(int viewID, int[] fieldIDs, string matchKey, string additionalWhere)
        {
            return GetIDs(viewID, fieldIDs, matchKey, additionalWhere).FirstOrDefault();
        }

        /// <summary>The given columns of the first records (by ID, at most top) matching the condition.</summary>
        public DataTable Get(SQLStatementBuilder where, int top, string[] fields)
        {
            where.Select(fields, VNProject.TBL_RECORDS);
            where.Sort(DBTable.DEFAULT_FLD_ID);
            DataSet ds = Store.ExecuteQuery(where);
            DataTable table = ds.Tables.Count > 0 ? ds.Tables[0] : null;
            while (table != null && table.Rows.Count > top)
            {
                table.Rows.RemoveAt(top);
            }
            return table;
        }

        public int GetCount(SQLStatementBuilder where)
        {
            where.SelectAll(VNProject.TBL_RECORDS);
            return Store.GetCount(where.GetSQL());
        }

        /// <summary>The given columns (all when none) of the records matching a SQL condition.</summary>
        public DataTable Get(string where, params string[] fields)
        {
            var sql = new SQLStatementBuilder();
            if (fields == null || fields.Length == 0)
            {
                sql.SelectAll(VNProject.TBL_RECORDS);
            }
            else
            {
                sql.Select(fields, VNProject.TBL_RECORDS);
            }
            sql.AndToAllWhere(where);
            sql.Sort(DBTable.DEFAULT_FLD_ID);
            DataSet ds = Store.ExecuteQuery(sql);
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        /// <summary>
        /// The list's records, one column per layout column named by its field's caption; a
        /// choice field shows its value's name.
        /// </summary>
        public DataTable Get(DataListInfo listInfo)
        {
            List<Field> fields = listInfo.Layout.Columns.Select(c => _project.Fields.GetField(c.FieldID)).Where(f => f != null).ToList();
            string sortField = _project.Fields.GetField(listInfo.SortID)?.Name ?? DBTable.DEFAULT_FLD_ID;
            string where = listInfo.Conditions.ToString();
            DataTable rows = Store.ExecuteQuery("SELECT " + string.Join(",", fields.Select(f => SQLStatementBuilder.BracketColumn(f.Name)))
                + " FROM [" + VNProject.TBL_RECORDS + "]" + (where.Length > 0 ? " WHERE " + where : "")
                + " ORDER BY " + SQLStatementBuilder.BracketColumn(sortField)).Tables[0];
            var list = new DataTable(_project.Name);
            fields.ForEach(f => list.Columns.Add(f.Caption, f.DataType == DataType.SingleChoice ? typeof(string) : rows.Columns[f.Name].DataType));
            foreach (DataRow row in rows.Rows)
            {
                list.Rows.Add(fields.Select(f => f.DataType == DataType.SingleChoice && row[f.Name] != System.DBNull.Value
                    ? f.ChoiceValues.GetName(MqCenUtils.IfNullL(row[f.Name])) : row[f.Name]).ToArray());
            }
            return list;
        }

        /// <summary>The list as a JSON array of its records, each an object of its columns (named as the list says).</summary>
        public string GetJSON(DataListInfo listInfo)
        {
            DataTable list = Get(listInfo);
            List<Field> fields = listInfo.Layout.Columns.Select(c => _project.Fields.GetField(c.FieldID)).Where(f => f != null).ToList();
            for (int i = 0; i < fields.Count; i++)
            {
                list.Columns[i].ColumnName = listInfo.FieldColumnsTemplate == MqQueryEngine.FieldAliasTemplateEnum.Name ? fields[i].Name
                    : listInfo.FieldColumnsTemplate == MqQueryEngine.FieldAliasTemplateEnum.ID ? fields[i].ID.ToString() : fields[i].Caption;
            }
            while (listInfo.TopN > 0 && list.Rows.Count > listInfo.TopN)
            {
                list.Rows.RemoveAt(listInfo.TopN);
            }
            return Newtonsoft.Json.JsonConvert.SerializeObject(list);
        }

        /// <summary>A new record with the values; returns its ID (0 when it could not be written).</summary>
        public int Create(FieldValueCollection values)
        {
            int id = IDGenerator.GetNextID(VNProject.TBL_RECORDS, _project.DataStore(VNDataStore.DataStoreType.cenDef));
            if (id <= 0)
            {
                return 0;
            }
            var sql = new SQLStatementBuilder();
            sql.Start_Insert(VNProject.TBL_RECORDS);
            sql.AddInsertField(DBTable.DEFAULT_FLD_ID, id);
            foreach (FieldValue value in Defined(values))
            {
                sql.AddInsertField(value.Name, ToStoredValue(value));
            }
            sql.FinishInsert();
            return Store.ExecuteNonQuery(sql) == 1 ? id : 0;
        }

        public void Update(int id, FieldValueCollection values)
        {
            Update(new[] { id }, values);
        }

        /// <summary>
        /// Writes the values of one record; with trackChanges the new values of fields that keep
        /// history, when they differ, go to tblDtsHistory. False when nothing could be written.
        /// </summary>
        internal bool Update(int id, FieldValueCollection values, bool trackChanges)
        {
            List<FieldValue> defined = Defined(values).ToList();
            DataRow before = trackChanges && defined.Any(v => v.Field.KeepHistory) ? Store.GetRow(WhereID(id))?.DataRow : null;
            if (!Update(new[] { id }, values))
            {
                return false;
            }
            foreach (FieldValue value in defined.Where(v => before != null && v.Field.KeepHistory))
            {
                string stored = MqCenUtils.IfNull(ToStoredValue(value));
                if (stored != VNDataRow.Get(before, value.Name))
                {
                    var history = new SQLStatementBuilder();
                    history.Start_Insert(DtsRecHistory.TBL_HISTORY);
                    history.AddInsertField("nRecordID", id);
                    history.AddInsertField("nFieldID", value.ID);
                    history.AddInsertField("dTimestamp", System.DateTime.Now);
                    history.AddInsertField("tValue", stored);
                    Store.ExecuteNonQuery(history);
                }
            }
            return true;
        }

        public bool Update(int[] ids, FieldValueCollection values)
        {
            List<FieldValue> defined = Defined(values).ToList();
            if (ids == null || ids.Length == 0 || defined.Count == 0)
            {
                return true;
            }
            var sql = new SQLStatementBuilder();
            sql.Start_Update(VNProject.TBL_RECORDS);
            foreach (FieldValue value in defined)
            {
                sql.AddUpdateSet(value.Name, ToStoredValue(value));
            }
            sql.AddINCondition(DBTable.DEFAULT_FLD_ID, ids);
            return Store.ExecuteNonQuery(sql) > 0;
        }

        private static SQLStatementBuilder WhereID(int id)
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll(VNProject.TBL_RECORDS);
            sql.AddEqualCondition(DBTable.DEFAULT_FLD_ID, id);
            return sql;
        }

        /// <summary>The values of fields the project defines; the others are left out, with a note in the log.</summary>
        private IEnumerable<FieldValue> Defined(FieldValueCollection values)
        {
            foreach (FieldValue value in values)
            {
                if (_project.Fields.Exists(value.ID))
                {
                    yield return value;
                }
                else
                {
                    MqEventLog.LogInformation("The project " + _project.Name + " has no field " + value.ID + " (" + value.Name + "); its value is not saved.", MqEventLog.EventLogLevel.Debug);
                }
            }
        }

        /// <summary>The first record (lowest ID) that holds the key in any of the fields (null for none).</summary>
        public DtsRecord GetRecordWithAnyKey(string key, int[] fieldIDs)
        {
            return GetRecordWithAnyKey(key, fieldIDs, "");
        }

        /// <summary>
        /// The first record that holds the key in any of the fields of its main table and meets
        /// the builder's condition (null for none).
        /// </summary>
        public DtsRecord GetRecordWithAnyKey_MainTableFields(string key, SQLStatementBuilder additionalWhere, int[] fieldIDs)
        {
            int[] mainTable = fieldIDs.Where(id => string.Equals(_project.Fields.GetField(id)?.Table, VNProject.TBL_RECORDS, System.StringComparison.OrdinalIgnoreCase)).ToArray();
            return GetRecordWithAnyKey(key, mainTable, additionalWhere?.WhereCondition ?? "");
        }

        private DtsRecord GetRecordWithAnyKey(string key, int[] fieldIDs, string where)
        {
            List<Field> fields = fieldIDs.Select(id => _project.Fields.GetField(id)).Where(f => f != null).ToList();
            if (string.IsNullOrWhiteSpace(key) || fields.Count == 0)
            {
                return null;
            }
            var sql = new SQLStatementBuilder();
            sql.AndToAllWhere("(" + string.Join(" OR ", fields.Select(f => SQLStatementBuilder.BracketColumn(f.Name) + "=" + VNString.SurroundSingleQuote(key))) + ")");
            sql.AndToAllWhere(where);
            int[] ids = GetIDs(sql);
            return ids.Length == 0 ? null : GetRecord(ids[0]);
        }

        /// <summary>Deletes the records; messages gets a line for each ID that was not there.</summary>
        public bool Delete(int[] ids, ref List<string> messages)
        {
            messages = messages ?? new List<string>();
            var sql = new SQLStatementBuilder();
            sql.AddINCondition(DBTable.DEFAULT_FLD_ID, ids);
            int[] found = GetIDs(sql);
            foreach (int missing in ids.Except(found))
            {
                messages.Add("Record " + missing + " does not exist in " + _project.Name);
            }
            sql.Start_Delete(VNProject.TBL_RECORDS);
            return Store.ExecuteNonQuery(sql) == found.Length;
        }

        /// <summary>A choice field given a value's name stores the value's ID (none for a name the list lacks).</summary>
        private static object ToStoredValue(FieldValue value)
        {
            if (value.Field.DataType == DataType.SingleChoice && value.Value is string name && !name.IsNumeric() && name.Length > 0)
            {
                int id = value.Field.ChoiceValues.GetID(name);
                return id == ChoiceTable.ID_NotFound ? (object)null : id;
            }
            // Outside systems give times with their offset; the stores keep local times.
            return value.Value is DateTimeOffset time ? time.LocalDateTime : value.Value;
        }
    }
}
