using System.Data;
using System.Linq;

namespace MqUtilsNET
{
    public static class VNDataSet
    {
        /// <summary>
        /// The table as text: the values of a row joined by delimiter, each between wrapChar
        /// (a wrapChar inside a value is doubled), the rows joined by rowDelimiter, or by the
        /// delimiter too when rowDelimiter is empty, which makes one list of all values.
        /// </summary>
        public static string ToCSV(DataTable table, bool includeHeader, string delimiter, string rowDelimiter, string wrapChar)
        {
            wrapChar = wrapChar ?? "";
            string rowSeparator = string.IsNullOrEmpty(rowDelimiter) ? delimiter : rowDelimiter;
            string Wrap(object value)
            {
                string text = MqCenUtils.IfNull(value);
                return wrapChar.Length == 0 ? text : wrapChar + text.Replace(wrapChar, wrapChar + wrapChar) + wrapChar;
            }
            var rows = table.Rows.Cast<DataRow>().Select(r => string.Join(delimiter, r.ItemArray.Select(Wrap)));
            if (includeHeader)
            {
                rows = new[] { string.Join(delimiter, table.Columns.Cast<DataColumn>().Select(c => Wrap(c.ColumnName))) }.Concat(rows);
            }
            return string.Join(rowSeparator, rows);
        }
    }
}
