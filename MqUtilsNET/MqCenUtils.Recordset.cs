using ADODB;
using MqDBTools404;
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

        /// <summary>The ID a new row of the table takes: one more than the field's highest value (1 for an empty table).</summary>
        public static int GetNewID(Connection connection, string table, string idField)
        {
            var rs = new Recordset();
            rs.Open("SELECT MAX(" + BracketString(idField) + ") AS [MaxID] FROM " + BracketString(table), connection);
            int max = rs.EOF ? 0 : IfNullL(rs.Fields["MaxID"].Value);
            rs.Close();
            return max + 1;
        }

        /// <summary>An open connection to the data store (cenDat) of a project's stores; the caller closes it.</summary>
        public static Connection GetDatConnection(CMqDataStoreCollection dataStores)
        {
            var status = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
            return dataStores.Item(cenDataStoreType.cenDat).GetConnection(ref status);
        }
    }
}
