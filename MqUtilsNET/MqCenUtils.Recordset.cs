using ADODB;
using System;
using System.Linq;

namespace MqUtilsNET
{
    public static partial class MqCenUtils
    {
        /// <summary>True when the recordset has a field of that name, ignoring case as ADO does.</summary>
        public static bool FieldExistsInRec(Recordset rs, string field)
        {
            return rs != null && rs.Fields.Cast<Field>().Any(f => string.Equals(f.Name, field, StringComparison.OrdinalIgnoreCase));
        }
    }
}
