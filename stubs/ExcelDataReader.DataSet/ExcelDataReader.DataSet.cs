// Stand-in for the ExcelDataReader.DataSet package (the AsDataSet extension of ExcelDataReader 3),
// which is not served on NuGet; only the members the code calls. As the package's AsDataSet does,
// it resets the reader before reading (so rows already read do not matter: every sheet is read
// from its start) and again after, and it leaves out the empty rows at the end of a sheet. Columns
// are typed object, holding the values as the reader gives them (the package's default second
// pass, UseColumnDataType, narrowing a column to its values' one type, is not done).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace ExcelDataReader
{
    /// <summary>How AsDataSet turns a workbook into a DataSet.</summary>
    public class ExcelDataSetConfiguration
    {
        /// <summary>Gives the options of each sheet's table; called with the reader on that sheet.</summary>
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    /// <summary>How AsDataSet turns one sheet into a DataTable.</summary>
    public class ExcelDataTableConfiguration
    {
        /// <summary>The first row gives the column names (an empty one: "Column" and its index).</summary>
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>One DataTable per sheet, named as the sheet, in workbook order.</summary>
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
        {
            var result = new DataSet();
            reader.Reset();
            do
            {
                ExcelDataTableConfiguration tableConfiguration = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                result.Tables.Add(AsDataTable(reader, tableConfiguration));
            }
            while (reader.NextResult());
            result.AcceptChanges();
            reader.Reset();
            return result;
        }

        private static DataTable AsDataTable(IExcelDataReader reader, ExcelDataTableConfiguration configuration)
        {
            var table = new DataTable(reader.Name) { Locale = CultureInfo.CurrentCulture };
            bool first = true;
            int emptyRows = 0;
            while (reader.Read())
            {
                if (first)
                {
                    first = false;
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = configuration.UseHeaderRow ? Convert.ToString(reader.GetValue(i), CultureInfo.CurrentCulture) : null;
                        if (string.IsNullOrEmpty(name))
                        {
                            name = "Column" + i;
                        }
                        string unique = name;
                        for (int n = 1; table.Columns.Contains(unique); n++)
                        {
                            unique = name + "_" + n;
                        }
                        table.Columns.Add(unique, typeof(object));
                    }
                    if (configuration.UseHeaderRow)
                    {
                        continue;
                    }
                }
                object[] values = Enumerable.Range(0, table.Columns.Count).Select(i => i < reader.FieldCount ? reader.GetValue(i) ?? DBNull.Value : DBNull.Value).ToArray();
                if (values.All(v => v is DBNull))
                {
                    // Kept only if a row with data follows.
                    emptyRows++;
                    continue;
                }
                for (; emptyRows > 0; emptyRows--)
                {
                    table.Rows.Add(table.NewRow());
                }
                table.Rows.Add(values);
            }
            return table;
        }
    }
}
