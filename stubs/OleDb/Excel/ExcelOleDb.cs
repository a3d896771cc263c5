// Stand-in for the Jet / ACE OLE DB providers (Provider=Microsoft.Jet.OLEDB.4.0 or
// Microsoft.ACE.OLEDB.*) on an Excel workbook, which do not exist here: ExcelDataReader 3.6.0
// reads the workbook. It completes the partial OleDb classes of ../OleDb.cs and is compiled only
// into the assemblies that read Excel (they reference ExcelDataReader). Served: Open,
// GetOleDbSchemaTable(OleDbSchemaGuid.Tables) (one row per sheet, named "Sheet$" as Jet names
// them, in workbook order) and Fill(DataTable) from "SELECT * FROM [Sheet$]". HDR=Yes (the
// default) in Extended Properties makes the first row the column names, else they are F1, F2, ...
// Values keep the types the reader gives (string, double, bool, DateTime, ...); the columns are
// typed object rather than inferred per column as Jet does.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExcelDataReader;

namespace System.Data.OleDb
{
    internal sealed partial class OleDbConnection
    {
        private static readonly Regex SelectSheet = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+\[(?<name>[^\]]+)\]\s*;?\s*$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Jet or ACE on an Excel file: Extended Properties name an Excel version ("Excel 8.0"),
        /// or the Data Source is an .xls* file.
        /// </summary>
        internal static bool IsExcel(string connectionString)
        {
            var ole = new OleDbConnectionStringBuilder { ConnectionString = connectionString };
            string provider = ole.Provider.Trim();
            return (provider.StartsWith("Microsoft.Jet.OLEDB", StringComparison.OrdinalIgnoreCase) || provider.StartsWith("Microsoft.ACE.OLEDB", StringComparison.OrdinalIgnoreCase))
                && (ExtendedProperties(ole).Any(p => p.StartsWith("Excel", StringComparison.OrdinalIgnoreCase))
                    || Path.GetExtension(ole.DataSource).StartsWith(".xls", StringComparison.OrdinalIgnoreCase));
        }

        private static string[] ExtendedProperties(OleDbConnectionStringBuilder ole)
        {
            return ole.TryGetValue("Extended Properties", out object v) ? ((string)v).Split(';').Select(p => p.Trim()).ToArray() : new string[0];
        }

        /// <summary>Reads every sheet as it stands: one table per sheet, a column per field, a row per row.</summary>
        partial void OpenExcel()
        {
            if (!IsExcel(ConnectionString))
            {
                return;
            }
            var ole = new OleDbConnectionStringBuilder { ConnectionString = ConnectionString };
            var workbook = new DataSet { Locale = CultureInfo.InvariantCulture };
            using (FileStream stream = new FileStream(ole.DataSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    DataTable sheet = workbook.Tables.Add(reader.Name);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        sheet.Columns.Add(null, typeof(object));
                    }
                    while (reader.Read())
                    {
                        sheet.Rows.Add(Enumerable.Range(0, sheet.Columns.Count).Select(i => reader.GetValue(i) ?? DBNull.Value).ToArray());
                    }
                    // Rows that are empty at the end of a sheet are not part of its data.
                    while (sheet.Rows.Count > 0 && sheet.Rows[sheet.Rows.Count - 1].ItemArray.All(v => v is DBNull))
                    {
                        sheet.Rows.RemoveAt(sheet.Rows.Count - 1);
                    }
                }
                while (reader.NextResult());
            }
            Workbook = workbook;
        }

        partial void ExcelSchemaTable(Guid schema, ref DataTable table)
        {
            if (Workbook == null || schema != OleDbSchemaGuid.Tables)
            {
                return;
            }
            table = new DataTable("Tables") { Locale = CultureInfo.InvariantCulture };
            table.Columns.Add("TABLE_NAME", typeof(string));
            table.Columns.Add("TABLE_TYPE", typeof(string));
            foreach (DataTable sheet in Workbook.Tables)
            {
                // Jet quotes a name holding anything but letters, digits and "_": 'My Sheet$'.
                string name = sheet.TableName + "$";
                table.Rows.Add(Regex.IsMatch(sheet.TableName, @"^\w+$") ? name : "'" + name.Replace("'", "''") + "'", "TABLE");
            }
        }

        /// <summary>Adds the rows of the sheet named by "SELECT * FROM [Sheet$]" to table.</summary>
        internal int FillFromSheet(string commandText, DataTable table)
        {
            Match select = SelectSheet.Match(commandText ?? "");
            if (!select.Success)
            {
                throw new NotSupportedException("The OleDb stand-in serves only SELECT * FROM [Sheet$] on an Excel workbook: " + commandText);
            }
            string name = select.Groups["name"].Value.Trim();
            if (name.Length > 1 && name.StartsWith("'") && name.EndsWith("'"))
            {
                name = name.Substring(1, name.Length - 2).Replace("''", "'");
            }
            name = name.TrimEnd('$');
            DataTable sheet = Workbook.Tables.Cast<DataTable>().FirstOrDefault(t => string.Equals(t.TableName, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("The Microsoft Jet database engine could not find the object '" + select.Groups["name"].Value + "'.");

            var ole = new OleDbConnectionStringBuilder { ConnectionString = ConnectionString };
            bool header = !ExtendedProperties(ole).Any(p => Regex.IsMatch(p, @"^HDR\s*=\s*No$", RegexOptions.IgnoreCase));
            var names = new List<string>();
            for (int i = 0; i < sheet.Columns.Count; i++)
            {
                // An empty header cell gives F<n> as Jet does; a repeated name gets 1, 2, ... appended.
                object cell = header && sheet.Rows.Count > 0 ? sheet.Rows[0][i] : null;
                string column = cell is DBNull || cell == null ? "" : Convert.ToString(cell, CultureInfo.InvariantCulture);
                if (column.Length == 0)
                {
                    column = "F" + (i + 1);
                }
                string unique = column;
                for (int n = 1; names.Contains(unique, StringComparer.OrdinalIgnoreCase); n++)
                {
                    unique = column + n;
                }
                names.Add(unique);
                if (!table.Columns.Contains(unique))
                {
                    table.Columns.Add(unique, typeof(object));
                }
            }
            int rows = 0;
            foreach (DataRow source in sheet.Rows.Cast<DataRow>().Skip(header ? 1 : 0))
            {
                DataRow row = table.NewRow();
                for (int i = 0; i < names.Count; i++)
                {
                    row[names[i]] = source[i];
                }
                table.Rows.Add(row);
                rows++;
            }
            table.AcceptChanges();
            return rows;
        }
    }

    internal sealed partial class OleDbDataAdapter
    {
        partial void FillExcel(DataTable dataTable, ref int rows)
        {
            OleDbConnection connection = SelectCommand.Connection;
            if (connection.Workbook == null && !OleDbConnection.IsExcel(connection.ConnectionString))
            {
                return;
            }
            bool open = connection.State == ConnectionState.Closed;
            if (open)
            {
                connection.Open();
            }
            try
            {
                rows = connection.FillFromSheet(SelectCommand.CommandText, dataTable);
            }
            finally
            {
                if (open)
                {
                    connection.Close();
                }
            }
        }
    }
}
