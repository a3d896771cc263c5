using CyneZo;
using System;
using System.Data;

namespace MqCenCore
{
    /// <summary>A saved value of a field that keeps history, and when it was saved.</summary>
    public class DtsRecHistoryChange
    {
        public DateTime TimeStamp { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The history of a record: the rows of tblDtsHistory in its project's data store, one per
    /// change of a field that keeps history.
    /// </summary>
    public class DtsRecHistory
    {
        internal const string TBL_HISTORY = "tblDtsHistory";

        private readonly DtsRecord _record;

        public DtsRecHistory(DtsRecord record)
        {
            _record = record;
        }

        /// <summary>The field's last change (null when it never changed).</summary>
        public DtsRecHistoryChange LastChange(DeclaredDtsField field)
        {
            var sql = new SQLStatementBuilder();
            sql.SelectAll(TBL_HISTORY, 1);
            sql.AddEqualCondition("nRecordID", _record.ID);
            sql.AddEqualCondition("nFieldID", field.ID);
            sql.Sort("dTimestamp", OrderDirection.Descending);
            DataRow row = _record.Project.DataStore(VNDataStore.DataStoreType.cenDat).GetRow(sql)?.DataRow;
            return row == null ? null : new DtsRecHistoryChange { TimeStamp = VNDataRow.GetD(row, "dTimestamp"), Value = VNDataRow.Get(row, "tValue") };
        }
    }
}
