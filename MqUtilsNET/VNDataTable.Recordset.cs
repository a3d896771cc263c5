using ADODB;
using System;
using System.Data;
using System.Linq;

namespace MqUtilsNET
{
    public partial class VNDataTable
    {
        private readonly DataTable _table;

        public VNDataTable(DataTable table)
        {
            _table = table;
        }

        /// <summary>
        /// An in-memory recordset with one adVarWChar field per column, named as the column and as
        /// long as its longest value, and one record per row (values as text, DBNull as null),
        /// positioned on the first record.
        /// </summary>
        public Recordset ConvertToRecordset()
        {
            var rs = new Recordset
            {
                ActiveConnection = null,
                CursorLocation = CursorLocationEnum.adUseClient,
                CursorType = CursorTypeEnum.adOpenKeyset,
                LockType = LockTypeEnum.adLockOptimistic
            };
            DataRow[] rows = _table.Rows.Cast<DataRow>().ToArray();
            foreach (DataColumn column in _table.Columns)
            {
                int size = rows.Select(r => MqCenUtils.IfNull(r[column]).Length).DefaultIfEmpty().Max();
                rs.Fields.Append(column.ColumnName, DataTypeEnum.adVarWChar, Math.Max(size, 1), FieldAttributeEnum.adFldUnspecified, Type.Missing);
            }
            rs.Open(Type.Missing, Type.Missing);
            foreach (DataRow row in rows)
            {
                rs.AddNew(Type.Missing, Type.Missing);
                for (int i = 0; i < _table.Columns.Count; i++)
                {
                    rs.Fields[i].Value = row.IsNull(i) ? null : MqCenUtils.IfNull(row[i]);
                }
                rs.Update(Type.Missing, Type.Missing);
            }
            rs.MoveFirst();
            return rs;
        }
    }
}
