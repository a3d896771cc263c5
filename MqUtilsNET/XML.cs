using ADODB;
using System;
using System.IO;

namespace MqUtilsNET
{
    /// <summary>Recordsets kept in files in ADO's XML persistence format.</summary>
    public static class XML
    {
        // CommandTypeEnum.adCmdFile: the source of Open is a saved file.
        private const int AD_CMD_FILE = 256;

        /// <summary>Saves the recordset in ADO's XML format, replacing a file already at path.</summary>
        public static void RecordsetToADOXML(Recordset rs, string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            rs.Save(path, PersistFormatEnum.adPersistXML);
        }

        /// <summary>Opens a recordset saved in ADO's XML format, on its first record.</summary>
        public static Recordset ADOXMLToRecordset(string path)
        {
            var rs = new Recordset();
            rs.Open(path, Type.Missing, CursorTypeEnum.adOpenUnspecified, LockTypeEnum.adLockUnspecified, AD_CMD_FILE);
            return rs;
        }
    }
}
