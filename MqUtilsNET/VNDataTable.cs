using System.Data;

namespace MqUtilsNET
{
    public partial class VNDataTable
    {
        /// <summary>Removes the leading and trailing blanks of every text value in place.</summary>
        public static void TrimAllValues(DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                foreach (DataColumn column in table.Columns)
                {
                    if (!column.ReadOnly && row[column] is string text)
                    {
                        row[column] = text.Trim();
                    }
                }
            }
        }
    }
}
