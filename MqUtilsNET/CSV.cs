using Microsoft.VisualBasic.FileIO;
using System.Data;

namespace MqUtilsNET
{
    /// <summary>
    /// Reads comma-separated files (quoted fields may hold commas, quotes and line breaks) into a
    /// table of string columns.
    /// </summary>
    public static class CSV
    {
        public static DataTable CSVFileToDataSet(string path)
        {
            return CSVFileToDataSetAlt(path, true);
        }

        /// <summary>
        /// With hasHeader the first line names the columns; otherwise they are Column1, Column2...
        /// Short lines leave the missing cells empty; extra cells add columns.
        /// </summary>
        public static DataTable CSVFileToDataSetAlt(string path, bool hasHeader)
        {
            var table = new DataTable();
            using (var parser = new TextFieldParser(path))
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(",");
                parser.HasFieldsEnclosedInQuotes = true;
                parser.TrimWhiteSpace = false;
                bool first = true;
                while (!parser.EndOfData)
                {
                    string[] fields = parser.ReadFields();
                    if (first && hasHeader)
                    {
                        foreach (string name in fields)
                        {
                            table.Columns.Add(name.Trim(), typeof(string));
                        }
                        first = false;
                        continue;
                    }
                    first = false;
                    while (table.Columns.Count < fields.Length)
                    {
                        table.Columns.Add("Column" + (table.Columns.Count + 1), typeof(string));
                    }
                    var row = table.NewRow();
                    for (int i = 0; i < fields.Length; i++)
                    {
                        row[i] = fields[i];
                    }
                    table.Rows.Add(row);
                }
            }
            return table;
        }
    }
}
