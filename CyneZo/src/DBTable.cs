/*
 * Wraps one table of a VNDataStore database so callers can change its columns, check its indexes
 * and find, save or delete rows by building SQL strings and running them through the store. Schema
 * changes such as AddField, DeleteField and RenameField each call FieldExists first, so repeated
 * calls do nothing harmful. AlterFieldType chains these calls with the index helpers to change a
 * column's type through a temporary column. Row lookups build their statements with
 * SQLStatementBuilder and return ID_NotFound, false, null or 0 when nothing matches. Most public
 * methods catch every exception, log it to MqEventLog and return their default value, so failures
 * show up in the log rather than as exceptions.
 */
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CyneZo
{
    /// <summary>
    /// This class provides additional functionality to manage the Data Manager table (modify fields and easily finds record).
    /// </summary>
    public class DBTable
    {
        /// <summary>
        /// Store that runs every statement this class builds; the constructor never checks it for
        /// null, so a null store only fails when the first query runs.
        /// </summary>
        VNDataStore _ds = null;
        /// <summary>
        /// Raw table name, not escaped; each use passes it through QuoteName when it sits inside
        /// brackets or QuoteValue when it sits inside a string literal.
        /// </summary>
        string _tableName;

        /// <summary>
        /// Keeps only the store and the name; the database is not touched, so the table need not
        /// exist yet.
        /// </summary>
        public DBTable(VNDataStore ds, string tableName)
        {
            _ds = ds;
            _tableName = tableName;
        }
        public string TableName
        {
            get { return _tableName; }
        }

        /// <summary>
        /// Escapes a value for a single-quoted SQL literal by doubling each quote, e.g. it's
        /// becomes it''s; null is returned as null.
        /// </summary>
        private static string QuoteValue(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Escapes a name for use inside [ ] by doubling each closing bracket, e.g. a]b becomes
        /// a]]b so that [a]]b] names the column a]b; null is returned as null.
        /// </summary>
        private static string QuoteName(string name)
        {
            return name == null ? name : name.Replace("]", "]]");
        }
       
        /// <summary>
        /// Check if specified field exists in the table.
        /// Ex.,
        /// DBTable dbtable = new DBTable(ds, "Tasks");
        /// bool exist = dbtable.FieldExists("TaskNum");
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public bool FieldExists(string fieldName)
        {
            // The check rests on whether a one-column select on the field can run at all: the
            // field counts as present only when ExecuteQuery returns a non-null DataSet with at
            // least one table. An empty table still counts, so the result depends on the column
            // and not on any rows. Unlike most members here, this method has no try/catch, so an
            // exception from the store reaches the caller.
            bool fieldExist = false;
            SQLStatementBuilder sql = new SQLStatementBuilder();

            sql.Select(fieldName, _tableName, 1);
            var dataset = _ds.ExecuteQuery(sql.ToString(), false);
            if (dataset != null &&  dataset.Tables.Count > 0) fieldExist = true;
            return fieldExist;

        }

        public bool Exists()
        {
            bool alreadyExist = false;
            try
            {
                // The CASE expression always yields one row holding 1 or 0, so the result can be
                // cast to int without a null check.
                string sqlQuery = "SELECT case when exists((select * from information_schema.tables where table_name = '" + QuoteValue(_tableName) + "')) then 1 else 0 end";
                alreadyExist = (int)_ds.ExecuteScalar(sqlQuery)  == 1;
            }
            catch (Exception ex)
            {
                // Any failure, including a result that cannot be cast to int, is logged and the
                // method reports that the table does not exist.
                MqEventLog.LogError(ex); 
            }
            return alreadyExist;
        }
        /// <summary>
        /// Builds the column part of an ALTER TABLE ... ADD statement. For example Text with size
        /// 50 gives " [Name] " followed by the converted type name and " (50)". Boolean gives the
        /// type name followed by a default of '0' and NOT NULL. When a formula is given the result
        /// is " [Name]  AS (formula) " and the type and size are ignored.
        /// </summary>
        string GetSQLFieldDefinition(string fieldName, DataType dataType, int dataSize, string formula = "")
        {
            string fieldTypeStr = DataTypeConverter.ConvertToSQLName(dataType, dataSize);
            // Only Text and Password get the size appended in parentheses; every other type uses
            // the converted name as it is.
            if (dataType == DataType.Text || dataType == DataType.Password) fieldTypeStr += " (" + dataSize + ")";
            
            string sqlFieldDefinition = "";
            // A Boolean column is NOT NULL with a default of '0', which lets it be added to a
            // table that already has rows.
            if (dataType == DataType.Boolean)
            {
                sqlFieldDefinition += " DEFAULT '0' ";
                sqlFieldDefinition += " NOT NULL";
            }

            string lastPart = " [" + QuoteName(fieldName) + "] ";
            // A non-empty formula makes the column a computed column, so neither the type nor the
            // Boolean default is used.
            if (string.IsNullOrEmpty(formula))
            {
                lastPart += fieldTypeStr + sqlFieldDefinition;
            }
            else
            {
                lastPart += " AS (" + formula + ") ";
            }
            return lastPart;
        }
        /// <summary>
        /// Add a field to the database table.
        /// Ex.,
        /// DBTable dbtable = new DBTable(ds, "Tasks");
        /// bool added = dbtable.AddField("TaskNum", DataType.Number, 4);
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="dataType"></param>
        /// <param name="dataSize"></param>
        /// <returns></returns>
        public bool AddField(string fieldName, DataType dataType, int dataSize, string formula = "")
        {
            // Returns true both when the column is added and when it already exists. It returns
            // false for a null or empty name and when the ALTER fails, and in that case the
            // exception is logged.
            bool fieldAdded = false;
            try
            {
                if (!string.IsNullOrEmpty(fieldName)) //make sure fieldName is supplied
                {
                    if (!FieldExists(fieldName)) //if field already exists don't add
                    {
                        // The statement is run through ExecuteScalar; its result is ignored and
                        // only an exception marks failure.
                        string sqlQuery = "ALTER TABLE [" + QuoteName(_tableName) + "] ADD " + GetSQLFieldDefinition(fieldName, dataType, dataSize, formula);
                        _ds.ExecuteScalar(sqlQuery);
                        MqEventLog.LogInformation("DBTable.AddField, Field: [" + fieldName + "] added with: " + sqlQuery);
                        fieldAdded = true;
                    }
                    else fieldAdded = true; //field already exists, so we are ok
                }
            }
            catch (Exception ex) { MqEventLog.LogError("DBTable.AddField:" + ex); }

            return fieldAdded;
        }
        /// <summary>
        /// Delete a field from the table.
        /// Ex.,
        /// DBTable dbtable = new DBTable(ds, "Tasks");
        /// bool fieldDeleted = dbtable.DeleteField("TaskNum");
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public bool DeleteField(string fieldName)
        {
            // The same idempotent pattern as AddField: a column that is already missing counts as
            // deleted, and only an empty name or a failed DROP returns false.
            bool fieldDeleted = false;
            try
            {
                if (!string.IsNullOrEmpty(fieldName)) //make sure fieldName is supplied
                {
                    if (FieldExists(fieldName))
                    {
                        // SQL Server refuses to drop a column that an index or constraint still
                        // uses, which is why AlterFieldType removes the indexes first.
                        string sqlQuery = "ALTER TABLE [" + QuoteName(_tableName) + "] DROP COLUMN [" + QuoteName(fieldName) + "] ";
                        _ds.ExecuteScalar(sqlQuery);
                        MqEventLog.LogInformation("DBTable.DeleteField, Field: [" + fieldName + "] deleted with: " + sqlQuery);
                        fieldDeleted = true;
                    }
                    else fieldDeleted = true; //already deleted
                }
            }
            catch (Exception ex) {  MqEventLog.LogError(ex); }

            return fieldDeleted;
        }

        /// <summary>
        /// Changes a column's type by copying it into a new column and removing the old one. The
        /// steps are: clear any leftover AlterTempField, drop the indexes that use the column, add
        /// AlterTempField with the new type, copy the values, drop the original, rename the temp
        /// column to the original name, then recreate the indexes. Returns false for an empty or
        /// missing field, when the drop fails and when the rename fails.
        /// </summary>
        public bool AlterFieldType(string fieldName, DataType dataType, int dataSize)
        {
            bool fieldAltered = false;
            try
            {
                if (!string.IsNullOrEmpty(fieldName) && FieldExists(fieldName)) 
                {
                    // A temp column left over from an earlier run that stopped partway would make
                    // AddField treat the column as already present and skip creating it with the
                    // new type, so it is removed first.
                    if (FieldExists("AlterTempField")) DeleteField("AlterTempField");

                    List<string> columns = new List<string>();
                    columns.Add(fieldName);
                    // The index descriptions, with their full column lists, are read before
                    // anything is dropped, because CreateIndex later needs them to rebuild the
                    // same indexes.
                    var indexes = GetTableIndexes(columns);

                    foreach (var index in indexes)
                    {
                        // The indexes must be gone before DeleteField runs, otherwise SQL Server
                        // rejects the DROP COLUMN.
                        RemoveIndex(index);
                    }

                    // The result of AddField is not checked; if the column cannot be added, the
                    // UPDATE that follows fails and the catch below logs the error.
                    AddField("AlterTempField", dataType, dataSize);
                    // The copy converts each value to the new type.
                    string sqlQuery = "UPDATE [" + QuoteName(_tableName) + "] SET [AlterTempField]=[" + QuoteName(fieldName) + "]";
                    _ds.ExecuteScalar(sqlQuery);
                    // The rename result decides the return value, but index creation does not.
                    if (DeleteField(fieldName))
                    {
                        fieldAltered = RenameField("AlterTempField", fieldName);
                    }
                    // The indexes are recreated on the column, altered or not.
                    foreach (var index in indexes)
                    {
                        CreateIndex(index);
                    }
                }
                
               
            }
            catch (Exception ex) { MqEventLog.LogError("DBTable.AddField:" + ex); }

            return fieldAltered;

        }
        /// <summary>
        /// Primary key and unique indexes are dropped as table constraints with ALTER TABLE ...
        /// DROP CONSTRAINT; any other index is dropped with DROP INDEX [table].[index]. Errors are
        /// logged and not passed on, so AlterFieldType carries on even when one drop fails.
        /// </summary>
        private void RemoveIndex(FieldIndexInfo index)
        {
            try
            {
                string sqlQuery = "";
                if (index.IsPrimary)
                {
                    sqlQuery = "ALTER TABLE [" + QuoteName(_tableName) + "] DROP CONSTRAINT [" + QuoteName(index.Name) + "]";
                }
                else if (index.IsUnique)
                {
                    sqlQuery = "ALTER TABLE [" + QuoteName(_tableName) + "] DROP CONSTRAINT [" + QuoteName(index.Name) + "]";
                }
                else
                {
                    sqlQuery = "DROP INDEX [" + QuoteName(_tableName) + "].[" + QuoteName(index.Name) + "]";
                }

                // Every branch above sets a statement, so this check always passes; it only
                // protects against an empty string.
                if (sqlQuery != "")
                {
                    MqEventLog.LogInformation("Remove index with " + sqlQuery);
                    _ds.ExecuteQuery(sqlQuery);
                }
               
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }

        }
        /// <summary>
        /// Counts the sys.indexes rows with this name that belong to this table's object. OBJECT_ID
        /// resolves the raw table name, so a name with odd characters may need brackets to be
        /// found. There is no try/catch here, so query errors reach the caller.
        /// </summary>
        public bool IndexExists(string indexName)
        {
            string sqlQuery = "SELECT COUNT(*) FROM sys.indexes  WHERE name = '" + QuoteValue(indexName) + "' AND object_id = OBJECT_ID('" + QuoteValue(_tableName) + "')";
            return MqCenUtils.IfNullL(_ds.ExecuteScalar(sqlQuery)) > 0;

        }
        /// <summary>
        /// Rebuilds an index from a FieldIndexInfo, usually one returned by GetTableIndexes. When
        /// Columns is null nothing runs. Column names are joined with commas exactly as they are
        /// stored, e.g. ["A","B"] gives "A,B". A primary key is added as a named constraint; other
        /// indexes are created with CREATE INDEX, with UNIQUE added when IsUnique is set.
        /// </summary>
        public void CreateIndex(FieldIndexInfo index)
        {
            
            try
            {
                string sqlQuery = "";
                if (index.Columns != null)
                {
                    string columns = string.Join(",", index.Columns);
                    if (index.IsPrimary)
                    {
                        sqlQuery = "ALTER TABLE [" + QuoteName(_tableName) + "] ADD CONSTRAINT [" + QuoteName(index.Name) + "] PRIMARY KEY (" + columns + ")";
                    }
                    else if (index.IsUnique)
                    {
                        // The index name is placed here without brackets, unlike in the primary
                        // key branch, so a name that needs brackets makes the statement fail and
                        // the error is only logged.
                        sqlQuery = "CREATE UNIQUE INDEX " + index.Name + " ON [" + QuoteName(_tableName) + "](" + columns + ")";
                    }
                    else
                    {
                        sqlQuery = "CREATE INDEX " + index.Name + " ON [" + QuoteName(_tableName) + "](" + columns + ")";
                    }

                    if (sqlQuery != "")
                    {
                        MqEventLog.LogInformation("Create index with " + sqlQuery);
                        _ds.ExecuteQuery(sqlQuery);
                    }
                }
               
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }
        /// <summary>
        /// Rename a field in the table (the old field must exist, the new one must not)
        /// Ex.,
        /// DBTable dbtable = new DBTable(ds, "Tasks");
        /// bool fieldRenamed = dbtable.RenameField("TaskNum", "TaskNum2");
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="newFieldName"></param>
        /// <returns></returns>
        public bool RenameField(string fieldName, string newFieldName)
        {
            bool fieldRenamed = false;
            try
            {
                // Both names must be non-empty, the old column must exist and the new name must be
                // free. Each failed check logs a warning and returns false instead of throwing.
                if (!string.IsNullOrEmpty(fieldName) && !string.IsNullOrEmpty(newFieldName)) //make sure fieldName is supplied
                {
                    if (FieldExists(fieldName)) //only try rename if the old one exists
                    {
                        if (!FieldExists(newFieldName)) //only rename if the new one doesn't already exist
                        {
                            // sp_rename takes the object as 'Table.[Column]' inside a string
                            // literal, so the field name is first bracket-escaped and then
                            // quote-escaped. The new name is passed without brackets, because
                            // sp_rename uses it exactly as written.
                            string sqlQuery = "sp_rename '" + QuoteValue(_tableName) + ".[" + QuoteValue(QuoteName(fieldName)) + "]', '" + QuoteValue(newFieldName) + "', 'COLUMN' ";
                            _ds.ExecuteScalar(sqlQuery);
                            MqEventLog.LogInformation("DBTable.RenameField, Field: [" + fieldName + "] renamed with: " + sqlQuery);
                            fieldRenamed = true;
                        }
                        else MqEventLog.LogWarning("Not renaming " + fieldName + " to " + newFieldName + " because it already exists in " + _tableName);
                    }
                    else MqEventLog.LogWarning("Not renaming " + fieldName + " to " + newFieldName + " because it doesn't exist in " + _tableName);
                    
                }
            }
            catch (Exception ex) { MqEventLog.LogError("DBTable.AddField:" + ex); }

            return fieldRenamed;
        }


        /// <summary>
        /// Check if specified record (given field ID and corresponding value) exists in the table
        /// Ex.,
        /// DBTable dbtable = new DBTable(ds, "Tasks");
        /// bool found = dbtable.RecordExists(tasknum, "TaskNum");
        /// </summary>
        /// <param name="idToSearch"></param>
        /// <param name="fieldNameToSearchIn"></param>
        /// <returns></returns>
        public bool RecordExists(int idToSearch, string fieldNameToSearchIn)
        {
            // Selects fieldNameToSearchIn where it equals the id and compares the scalar it gets
            // back with the id. A match needs a non-null result that converts to the same int. A
            // column that cannot be converted to int ends in the catch and the method returns
            // false.
            bool recordExist = false;
            try
            {
                SQLStatementBuilder sqlExist = new SQLStatementBuilder();
                sqlExist.Select(fieldNameToSearchIn, _tableName);
                sqlExist.AddEqualCondition(fieldNameToSearchIn, idToSearch);
                object returnval = _ds.ExecuteScalar(sqlExist);
                if (returnval != null && Convert.ToInt32(returnval) == idToSearch)
                {
                    recordExist = true;
                }
            }
            catch (Exception ex) { 
                // Logs the call stack as well as the exception, so the log shows which caller
                // asked about the record.
                var st = new System.Diagnostics.StackTrace();
                MqEventLog.LogError("DBTable.RecordExists, Table: " + _tableName + "\nStack:" + st);
                MqEventLog.LogError(ex); 
            }
            return recordExist;

        }

        /// <summary>
        /// Adds a select of the nID column to the caller's builder, so its conditions decide which
        /// row is read and the builder is changed by this call. A returned ID of 0 is treated as no
        /// match. In that case, and when the query fails, foundRecordID is ID_NotFound.
        /// </summary>
        public bool RecordExists(SQLStatementBuilder sqlWhere, out int foundRecordID )
        {
            bool recordExist = false;
            foundRecordID = ID_NotFound;
            try
            {
                sqlWhere.Select(DEFAULT_FLD_ID, _tableName);
                foundRecordID = MqCenUtils.IfNullL(_ds.ExecuteScalar(sqlWhere));
                if (foundRecordID != 0) { recordExist = true; }
                else foundRecordID = ID_NotFound;
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return recordExist;
        }

        public bool RecordExists(SQLStatementBuilder sqlWhere)
        {
            bool recordExist = false;
            try
            {
                // Changes the caller's builder into a select of every column with the caller's
                // conditions. A row count above zero means the record exists. A null DataSet or
                // one with no tables fails on the next lines, and the catch turns that into false.
                sqlWhere.SelectAll(_tableName);
                DataSet dataset = _ds.ExecuteQuery(sqlWhere);
                DataTable table = dataset.Tables[0];
                if (table.Rows.Count > 0) recordExist = true;
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return recordExist;
        }

        public bool RecordExists(string fieldNameToSearchIn , string valueToSearch, out int foundRecordID)
        {
            bool recordExist = false;
            // Set to -1 only so the out parameter has a value if building the condition throws.
            // Otherwise the inner overload sets it to the found nID or to ID_NotFound.
            foundRecordID = -1;
            try
            {
                SQLStatementBuilder sqlWhere = new SQLStatementBuilder();
                sqlWhere.AddEqualCondition(fieldNameToSearchIn, valueToSearch, true);
               
                // Passes the work to the builder overload, so the match is reported through the
                // nID column rather than through the searched field.
                recordExist = RecordExists(sqlWhere, out foundRecordID);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return recordExist;
        }
        /// <summary>
        /// Same as the out overload, but without the found ID; the local variable only satisfies
        /// the out parameter.
        /// </summary>
        public bool RecordExists(string fieldNameToSearchIn, string valueToSearch)
        {
            int foundRecordID = -1;
            return RecordExists(fieldNameToSearchIn, valueToSearch, out foundRecordID);
        }
        /// <summary>
        /// Get maximum value present in the specified field
        /// </summary>
        /// <param name="fieldForMax"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        public int GetMax(string fieldForMax, string where = "")
        {
            // Stays 0 when the query fails, which cannot be told apart from a real maximum of 0.
            int maxValue = 0;
            try
            {
                SQLStatementBuilder sql = new SQLStatementBuilder();
                // Selects the field, adds the optional extra condition to every WHERE clause of
                // the builder and sorts in descending order, so the scalar read is the largest
                // value. For example, values 3, 9 and 5 sorted this way give 9 first.
                sql.Select(fieldForMax, _tableName, 1);
                sql.AndToAllWhere(where);
                sql.Sort(fieldForMax, OrderDirection.Descending);
                maxValue = MqCenUtils.IfNullL(_ds.ExecuteScalar(sql));

            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return maxValue;
        }
        /// <summary>
        /// Retrieve value of a given field for a given record defined by another field value.
        /// Ex.,
        /// DBTable dbTask = new DBTable(ds, "Tasks");
        /// var value = dbTask.GetRecordValue(tasknum, "TaskNum", "SortCode");
        /// Retrieves the value of the "SortCode" field for the task with "TaskNum" equal to tasknum.
        /// </summary>
        /// <param name="idToSearch"></param>
        /// <param name="fieldNameToSearchIn"></param>
        /// <param name="fieldNameToReturn"></param>
        /// <returns></returns>
        public object GetRecordValue(int idToSearch, string fieldNameToSearchIn, string fieldNameToReturn)
        {
            // Returns the raw scalar with no conversion, so the caller gets whatever type the
            // column holds. It returns null when the query fails.
            object returnVal = null;
            try
            {
                SQLStatementBuilder sqlExist = new SQLStatementBuilder();
                sqlExist.Select(fieldNameToReturn, _tableName);
                sqlExist.AddEqualCondition(fieldNameToSearchIn, idToSearch);
                returnVal = _ds.ExecuteScalar(sqlExist);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return returnVal;

        }
        /// <summary>
        /// Retrieve ID of the record with a specified field value
        /// int my_task_id = dbTask.GetRecordID("TaskNum", "SortCode", "10");
        /// int my_task_parent_id = dbTask.GetRecordID("TaskNum", "ParentTaskID", to_delete_task_id);        
        /// </summary>
        /// <param name="fieldNameToSearchIn"></param>
        /// <param name="searchValue"></param>
        /// <param name="fieldNameToReturn"></param>
        /// <returns></returns>
        public int GetRecordID(string fieldNameToSearchIn, string searchValue, string fieldNameToReturn, bool matchNumericValue = false)
        {
            // ID_NotFound is returned when no row matches and when the query fails. A row whose
            // returned column is NULL gives whatever IfNullL makes of it rather than ID_NotFound.
            int returnVal = ID_NotFound;
            try
            {
                SQLStatementBuilder sqlExist = new SQLStatementBuilder();
                sqlExist.Select(fieldNameToReturn, _tableName);
                // With matchNumericValue set, the condition comes from
                // AddCondition_MatchNumericValue; otherwise it is a plain equality on the string
                // value.
                if (matchNumericValue) sqlExist.AddCondition_MatchNumericValue(fieldNameToSearchIn, searchValue, true);
                else sqlExist.AddEqualCondition(fieldNameToSearchIn, searchValue);
                object returnvalobj = _ds.ExecuteScalar(sqlExist);
                if (returnvalobj != null) 
                    returnVal = MqCenUtils.IfNullL(returnvalobj);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return returnVal;

        }

        public int GetRecordID(string fieldNameToSearchIn, int searchValue, string fieldNameToReturn)
        {
            // Same as the string overload but always matches the field by equality with an int.
            int returnVal = ID_NotFound;
            try
            {
                SQLStatementBuilder sqlExist = new SQLStatementBuilder();
                sqlExist.Select(fieldNameToReturn, _tableName);
                sqlExist.AddEqualCondition(fieldNameToSearchIn, searchValue);
                object returnvalobj = _ds.ExecuteScalar(sqlExist);
                if (returnvalobj != null)
                    returnVal = MqCenUtils.IfNullL(returnvalobj);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return returnVal;

        }
        /// <summary>
        /// Get number of columns in a given table
        /// </summary>
        /// <returns></returns>
        public int GetColumnCount()
        {
            // A table name that matches no row in INFORMATION_SCHEMA.COLUMNS gives a count of 0,
            // which is also what a failed query returns.
            int found = 0;
            try
            {
                string query = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS where table_name = '" + QuoteValue(_tableName) + "'";
                // The value is returned from inside the try, so found is only returned when an
                // exception was caught.
                return MqCenUtils.IfNullL(_ds.ExecuteScalar(query));
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return found;
        }

        public int GetColumnSize(string columnName)
        {
            int found = 0;
            try
            {
                // Reads the declared character length for a character column of this table; the
                // lookup is by table name only, so the schema is not part of the match.
                string query = "SELECT character_maximum_length FROM INFORMATION_SCHEMA.COLUMNS where table_name = '" + QuoteValue(_tableName) + "' AND column_name='" + QuoteValue(columnName) + "'";
                found = MqCenUtils.IfNullL(_ds.ExecuteScalar(query));
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return found;
        }

        public void DeleteRecord(SQLStatementBuilder sqlWhere)
        {
            try
            {
                // Changes the caller's builder into a DELETE on this table using the conditions it
                // already holds. An exception is logged, and the caller is not told whether
                // anything was deleted.
                sqlWhere.Start_Delete(_tableName);
                _ds.ExecuteNonQuery(sqlWhere);
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
        }
        /// <summary>
        /// Delete record where field is equal to a specified ID
        /// Ex.,
        /// DBTable dbTask = new DBTable(ds, "Tasks");
        /// dbTask.DeleteRecord("TaskNum", to_delete_task_id);
        /// </summary>
        /// <param name="uniqueField"></param>
        /// <param name="id"></param>
        public void DeleteRecord(string uniqueField, int id)
        {
            // Builds a single equality condition, so every row whose field equals the id is
            // deleted, not only the first.
            SQLStatementBuilder sql = new SQLStatementBuilder();
            sql.AddEqualCondition(uniqueField, id);
            DeleteRecord(sql);
        }
        public TableType GetTableType()
        {
            // Starts as Table and only the check on the type code read from SYS.OBJECTS can change
            // it to View. A failed query leaves it as Table.
            TableType type = TableType.Table;
            try
            {
                string query = "SELECT TYPE FROM SYS.OBJECTS WHERE NAME ='" + QuoteValue(TableName) + "'";
                string stringType = MqCenUtils.IfNull(_ds.ExecuteScalar(query));
                if (string.Compare(MqCenUtils.IfNull(_ds.ExecuteScalar(query)), "V", true)>0) type = TableType.View;

            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return type;
        }

        /// <summary>
        /// Returns the indexes of this table that include any of the given columns. The names are
        /// turned into a quoted IN list, e.g. ["A","B"] gives 'A','B'. An empty list runs no query
        /// and returns an empty list. The query gives one row per index and matching column, so an
        /// index that covers two of the requested columns appears twice.
        /// </summary>
        public List<FieldIndexInfo> GetTableIndexes(List<string> fields)
        {
            List<FieldIndexInfo> ret = new List<FieldIndexInfo>();
            try
            {
                string fieldNames = "";
                foreach (string field in fields)
                {
                    if (!string.IsNullOrEmpty(fieldNames)) fieldNames += ",";
                    fieldNames += "'" + QuoteValue(field) + "'";
                }
                if (!string.IsNullOrEmpty(fieldNames))
                {
                    string query = "SELECT sys.indexes.name AS 'IndexName',sys.columns.name AS 'ColumnName',sys.indexes.is_primary_key AS 'IsPrimaryKey',sys.indexes.is_unique AS 'IsUnique' FROM sys.indexes, sys.index_columns, sys.columns, sys.tables WHERE sys.indexes.object_id = sys.index_columns.object_id and sys.indexes.index_id = sys.index_columns.index_id and sys.index_columns.object_id = sys.columns.object_id and sys.index_columns.column_id = sys.columns.column_id and sys.indexes.object_id = sys.tables.object_id " +
                     " and sys.tables.name='" + QuoteValue(_tableName) + "' and sys.columns.name IN("+ fieldNames  +")";
                    var data = _ds.ExecuteQuery(query);
                    if (data != null)
                    {
                        // Each row becomes a FieldIndexInfo, and GetIndexColumns then runs a
                        // second query for every entry to collect all of that index's columns,
                        // including ones that were not requested.
                        foreach (System.Data.DataRow row in data.Tables[0].Rows)
                        {
                            FieldIndexInfo index = new FieldIndexInfo();
                            index.Name = VNDataRow.Get(row, "IndexName");
                            index.IsPrimary = VNDataRow.GetB(row, "IsPrimaryKey");
                            index.IsUnique = VNDataRow.GetB(row, "IsUnique");
                            index.Columns = GetIndexColumns(index);
                            ret.Add(index);
                        }
                    }

                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return ret;
        }

        /// <summary>
        /// Lists every column of the named index on this table. CreateIndex rebuilds the index with
        /// these names, so a composite index comes back with all its columns. Errors are logged and
        /// an empty or partial list is returned.
        /// </summary>
        private List<string>GetIndexColumns(FieldIndexInfo index)
        {
            List<string> list = new List<string>();
            try
            {
                string query = "SELECT sys.columns.name AS 'ColumnName' FROM sys.indexes, sys.index_columns, sys.columns, sys.tables WHERE sys.indexes.object_id = sys.index_columns.object_id and sys.indexes.index_id = sys.index_columns.index_id and sys.index_columns.object_id = sys.columns.object_id and sys.index_columns.column_id = sys.columns.column_id and sys.indexes.object_id = sys.tables.object_id " +
                    " and sys.tables.name='" + QuoteValue(_tableName) + "' and sys.indexes.name='" + QuoteValue(index.Name) + "'";
                var data = _ds.ExecuteQuery(query);
                if (data != null)
                {
                    foreach (System.Data.DataRow row in data.Tables[0].Rows)
                    {

                        list.Add(VNDataRow.Get(row, "ColumnName"));
                    }
                }
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return list;
        }
        /// <summary>
        /// The possible results of GetTableType.
        /// </summary>
        public enum TableType { Table=1, View=2}
        /// <summary>
        /// By default a DTS Tables has an autoincremented id called "nID" that should not be used to ID the record
        /// instead each of the table in the DTS must have some generated uniqueID associated with them, usually this is a field called "EntityUID". The reason for this is that each record
        /// can be generated in vareious databases and hence any outside generated ID would be hard to insure it doesn't overlap. When this ID is
        /// retrieved two_way sync can find the original and make sure the updates are handled correctly.
        /// This is the name of this autoincrement field.        
        /// </summary>
        public const string DEFAULT_FLD_ID = "nID";
        /// <summary>
        /// Value the lookup methods return when no record is found or the query fails. It is kept
        /// separate from 0, which some lookups also treat as no match.
        /// </summary>
        public const int ID_NotFound= -5555;
        
        /// <summary>
        /// Copy Structure of the table but don't copy any Data
        /// </summary>
        /// <param name="newTable"></param>
        /// <returns></returns>
        public bool CopyTableStructure(string newTable)
        {
            // SELECT TOP 0 ... INTO creates the new table with the source's columns and no rows.
            // Success is judged by the reported row count being 0, which a TOP 0 copy gives. An
            // existing target table makes the statement fail, and the method then returns false.
            bool rv = false;
            try
            {
                string query = "SELECT  TOP  0 * INTO " + SQLStatementBuilder.BracketColumn(newTable) + " FROM " + SQLStatementBuilder.BracketColumn(TableName);
                rv = _ds.ExecuteNonQuery(query, 0) == 0;
            }
            catch (Exception ex) {MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Minimal);  }
            return rv;
        }
        /// <summary>
        /// Save the updateable record.
        /// </summary>
        /// <param name="updateableRecord"></param>
        /// <returns></returns>
        public bool SaveRecord(IUpdateableRecord updateableRecord)
        {
            // The record's ID is its nID value, so the choice between update and insert depends on
            // whether that nID is already stored.
            bool rv = false;
         
            try
            {
                MqEventLog.LogInformation("Saving the record with ID " + updateableRecord.ID + " in the database:" + _ds.DatabaseFullName);
                SQLStatementBuilder sql = new SQLStatementBuilder();
                // An existing nID gets an UPDATE limited to that row. A new one gets an INSERT
                // that writes the nID explicitly along with the mapped fields, so the ID supplied
                // by the record is kept.
                if (RecordExists(updateableRecord.ID, DEFAULT_FLD_ID))
                {
                    sql.Start_Update(TableName);
                    SetUpdateFields(sql, updateableRecord);
                    sql.AddEqualCondition(DEFAULT_FLD_ID, updateableRecord.ID);
                }
                else
                {
                    sql.Start_Insert(TableName);
                    sql.AddInsertField(DEFAULT_FLD_ID, updateableRecord.ID);
                    SetInsertFields(sql, updateableRecord);                    
                    sql.FinishInsert();
                }

                // Success means only that the statement ran without an exception; the number of
                // affected rows is not checked.
                _ds.ExecuteNonQuery(sql);                
                rv = true;               
            }
            catch (Exception ex) { MqEventLog.LogError(ex); }
            return rv;
        }
  

        /// <summary>
        /// Adds one SET clause per mapped field, using the typed value that matches its DataType.
        /// Number and SingleChoice both write ValueL. A DataType with no case here, such as
        /// Password, adds nothing for that field. A null FieldValues list leaves the statement
        /// without SET clauses.
        /// </summary>
        private void SetUpdateFields(SQLStatementBuilder sql, IUpdateableRecord updateableRecord)
        {
            List<FieldValueMapping> fieldsValues = updateableRecord.FieldValues;
            if (fieldsValues != null)
            {
                foreach (var fieldValue in fieldsValues)
                {
                    switch (fieldValue.DataType)
                    {
                        case DataType.Boolean:
                            {
                                sql.AddUpdateSet(fieldValue.FieldName, fieldValue.ValueB);
                                break;
                            }
                        case DataType.Currency:
                            {
                                sql.AddUpdateSet(fieldValue.FieldName, fieldValue.ValueC);
                                break;
                            }
                        case DataType.Date:
                        case DataType.Time:
                        case DataType.DateTime:
                            {
                                sql.AddUpdateSet(fieldValue.FieldName, fieldValue.ValueD);
                                break;
                            }
                        case DataType.Text:
                        case DataType.Memo:
                        case DataType.MultiChoice:
                        case DataType.HTML:
                            {
                                sql.AddUpdateSet(fieldValue.FieldName, fieldValue.ValueS);
                                break;
                            }
                        case DataType.Number:
                        {
                            sql.AddUpdateSet(fieldValue.FieldName, fieldValue.ValueL);
                                break;
                        }
                        case DataType.SingleChoice:
                            {
                                sql.AddUpdateSet(fieldValue.FieldName, fieldValue.ValueL);
                                break;
                            }

                    }

                }
            }          
                     

        }

        /// <summary>
        /// Same mapping as SetUpdateFields, but adds insert columns; both methods must handle the
        /// same set of types, or a field saved through one path would be dropped through the other.
        /// </summary>
        private void SetInsertFields(SQLStatementBuilder sql, IUpdateableRecord updateableRecord)
        {
            List<FieldValueMapping> fieldsValues = updateableRecord.FieldValues;
            if (fieldsValues != null)
            {
                foreach (var fieldValue in fieldsValues)
                {
                    switch (fieldValue.DataType)
                    {
                        case DataType.Boolean:
                            {
                                sql.AddInsertField(fieldValue.FieldName, fieldValue.ValueB);
                                break;
                            }
                        case DataType.Currency:
                            {
                                sql.AddInsertField(fieldValue.FieldName, fieldValue.ValueC);
                                break;
                            }
                        case DataType.Date:
                        case DataType.Time:
                        case DataType.DateTime:
                            {
                                sql.AddInsertField(fieldValue.FieldName, fieldValue.ValueD);
                                break;
                            }
                        case DataType.Text:
                        case DataType.Memo:
                        case DataType.MultiChoice:
                        case DataType.HTML:
                            {
                                sql.AddInsertField(fieldValue.FieldName, fieldValue.ValueS);
                                break;
                            }
                        case DataType.Number:
                            {
                                sql.AddInsertField(fieldValue.FieldName, fieldValue.ValueL);
                                break;
                            }
                        case DataType.SingleChoice:
                            {
                                sql.AddInsertField(fieldValue.FieldName, fieldValue.ValueL);
                                break;
                            }


                    }

                }
            }          
                      
        }

        /// <summary>
        /// Searches up to ten numbered columns, prefix0 through prefix9, skipping any that do not
        /// exist, and stops at the first lookup that returns neither 0 nor ID_NotFound. For
        /// example, with prefix "Code", if Code0 gives no match and Code1 gives 42, the result is
        /// 42. When nothing matches, the result is whatever the last searched column gave, so 0 can
        /// come back. A blank value returns ID_NotFound without running a query.
        /// </summary>
        public int FirstMatchInFields(string valueToSearch, string searchFieldPrefix, string iDFieldName, bool matchNumericValue)
        {
            int foundID = ID_NotFound;
            if (!string.IsNullOrWhiteSpace(valueToSearch))
            {
                for (int i = 0; i < 10; i++)
                {
                    string fieldName = searchFieldPrefix + i;
                    if (this.FieldExists(fieldName))
                    {
                        foundID = GetRecordID(fieldName, valueToSearch, iDFieldName, matchNumericValue);
                        if (foundID != 0 && foundID != ID_NotFound)
                        {
                            break;
                        }
                    }
                }
            }
            return foundID;
        }

    }
}
