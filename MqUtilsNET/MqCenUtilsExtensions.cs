using System.Data;

namespace MqUtilsNET
{
    /// <summary>
    /// The helpers that are called on a value (value.IfNull()). IfNull itself is a plain method of
    /// MqCenUtils, so that files importing MqCenUtils statically call it by its name.
    /// </summary>
    public static class MqCenUtilsExtensions
    {
        public static string IfNull(this object value)
        {
            return MqCenUtils.IfNull(value);
        }

        /// <summary>The column's value as text ("" for null or a missing column).</summary>
        public static string Get(this DataRow row, string column)
        {
            return row != null && row.Table.Columns.Contains(column) ? MqCenUtils.IfNull(row[column]) : "";
        }
    }
}
