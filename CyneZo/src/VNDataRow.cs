/*
 * Makes reading a DataRow fail-free for a null row or an absent column. Each static getter looks
 * the column up through ColumnExists and Value, then passes the result to the MqCenUtils IfNull
 * conversion for its type. The instance getters forward to the static ones with the wrapped row.
 * VNDataRowCollection wraps each row of a DataSet's first table in a VNDataRow, keeping table
 * order.
 */
using MqUtilsNET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace CyneZo
{
    /// <summary>
    /// Reads typed values from a row; a missing column and a database null both give the type's
    /// empty value ("", 0, false, DateTime.MinValue).
    /// </summary>
    public class VNDataRow
    {
        public DataRow DataRow { get; private set; }

        public VNDataRow(DataRow row)
        {
            DataRow = row;
        }

        public static bool ColumnExists(DataRow row, string column)
        {
            // A null row counts as having no columns, so every getter below also accepts a null
            // row.
            return row != null && row.Table.Columns.Contains(column);
        }

        private static object Value(DataRow row, string column)
        {
            // An absent column gives null here, so an absent column and a database null reach the
            // same IfNull conversion in the getters.
            return ColumnExists(row, column) ? row[column] : null;
        }

        public static string Get(DataRow row, string column)
        {
            return MqCenUtils.IfNull(Value(row, column));
        }

        public static int GetL(DataRow row, string column)
        {
            return MqCenUtils.IfNullL(Value(row, column));
        }

        public static bool GetB(DataRow row, string column)
        {
            return MqCenUtils.IfNullBoolean(Value(row, column));
        }

        public static DateTime GetD(DataRow row, string column)
        {
            return MqCenUtils.IfNullDate(Value(row, column));
        }

        public static decimal GetC(DataRow row, string column)
        {
            return MqCenUtils.IfNullCurrency(Value(row, column));
        }

        public string Get(string column)
        {
            return Get(DataRow, column);
        }

        public int GetL(string column)
        {
            return GetL(DataRow, column);
        }
    }

    /// <summary>The rows of the first table of a query's result.</summary>
    public class VNDataRowCollection : IEnumerable<VNDataRow>
    {
        private readonly List<VNDataRow> _rows = new List<VNDataRow>();

        public VNDataRowCollection(DataSet ds)
        {
            // Only the first table is read; any other tables of the DataSet are ignored.
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                _rows.Add(new VNDataRow(row));
            }
        }

        public IEnumerator<VNDataRow> GetEnumerator()
        {
            return _rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
