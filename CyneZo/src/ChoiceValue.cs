using System;
using System.Collections.Generic;

namespace CyneZo
{
    /// <summary>
    /// One value of a choice list: its ID (nID), name (tName), the optional custom order
    /// (nChoiceID) and the value of another list it depends on (nDependentFieldID).
    /// </summary>
    public class ChoiceValue
    {
        private const string FLD_CUSTOM_ID = "nChoiceID";
        private const string FLD_DEPENDENT_VALUE = "nDependentFieldID";
        private const string FLD_IMPORTED_TS = "Last_Imported_Date";

        public int ID { get; set; }
        public string Name { get; set; }
        public int CustomID { get; set; }
        public int DependentValue { get; set; }

        public void Load(VNDataRow row)
        {
            ID = row.GetL(ChoiceTable.FLD_ID);
            Name = row.Get(ChoiceTable.FLD_NAME);
            CustomID = row.GetL(FLD_CUSTOM_ID);
            DependentValue = row.GetL(FLD_DEPENDENT_VALUE);
        }

        /// <summary>
        /// Writes the name, and the custom order and dependent value when they are set, of
        /// newValues into this value's row of the table.
        /// </summary>
        public void Update(ChoiceValue newValues, ChoiceTable table)
        {
            var sql = new SQLStatementBuilder();
            sql.Start_Update(table.SourceTableName);
            sql.AddUpdateSet(ChoiceTable.FLD_NAME, newValues.Name.Trim());
            Name = newValues.Name.Trim();
            if (newValues.CustomID != 0 && table.Table.FieldExists(FLD_CUSTOM_ID))
            {
                sql.AddUpdateSet(FLD_CUSTOM_ID, newValues.CustomID);
                CustomID = newValues.CustomID;
            }
            if (newValues.DependentValue != 0 && table.Table.FieldExists(FLD_DEPENDENT_VALUE))
            {
                sql.AddUpdateSet(FLD_DEPENDENT_VALUE, newValues.DependentValue);
                DependentValue = newValues.DependentValue;
            }
            sql.AddEqualCondition(ChoiceTable.FLD_ID, ID);
            table.ChoicesDataStore.ExecuteNonQuery(sql);
        }

        /// <summary>
        /// Stamps the value as seen by an import now (Last_Imported_Date, the column the table's
        /// GetLatestImportedTS reads; it is added to the table when missing).
        /// </summary>
        public void SetImportedTS(ChoiceTable table)
        {
            table.Table.AddField(FLD_IMPORTED_TS, DataType.DateTime, 0);
            var sql = new SQLStatementBuilder();
            sql.Start_Update(table.SourceTableName);
            sql.AddUpdateSet(FLD_IMPORTED_TS, DateTime.Now);
            sql.AddEqualCondition(ChoiceTable.FLD_ID, ID);
            table.ChoicesDataStore.ExecuteNonQuery(sql);
        }
    }

    /// <summary>The definition of a choice list, as registered in tblDtsFieldValueTables.</summary>
    public class ChoiceTableDef
    {
        public int ID { get; set; }
        public string SourceTableName { get; set; } = "";
        public string Caption { get; set; } = "";
        public VNDataStore.DataStoreType DSType { get; set; }
        public bool CustomOrder { get; set; }
        public bool Editable { get; set; }
        public bool FilterContext { get; set; }
        public int FilterProject { get; set; }
        public ChoiceTable.Type ListType { get; set; }
        /// <summary>Names added to a new list when it is created.</summary>
        public IEnumerable<string> DefaultChoices { get; set; }
        /// <summary>An enum whose values (ID and name) are added to a new list.</summary>
        public Type DefaultChoicesEnum { get; set; }
    }
}
