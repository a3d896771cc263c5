/*
 * Contract for filling DataRow columns from a source object property by property, mapping columns
 * into MappedDataRow entries, and validating a source object for a row; it carries its ImportRule.
 */
using MqCenCore;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace RecordImporter
{
    public interface IImportRecordConverter
    {
        bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject);
        void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow mappedRecord, MappedField mappedField);
        List<MappedField> RequiredMappedFields { get; }
        ImportRule ImportRule { get; set; }
        bool ConvertPropertiesInLowerLevels { get; }
        bool ValidateAddDataRow<T>(T sourceObject);
    }
}
