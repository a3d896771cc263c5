/*
 * Flattens a list of objects into a DataTable of string columns by reflecting over the first
 * object's properties. It then fills one row per object and, when a custom converter is set, lets
 * it adjust every cell. Convert drives the sequence: it adds the converter's required mapped
 * fields to the rule and builds the columns. Those are tSID first, then one per leaf property,
 * with dotted names for nested properties when lower levels are enabled. It then loads the rows,
 * applies the MaximumItems limit, and finally runs ConvertDataRows. The table is held in a field
 * created by the constructor, so repeated Convert calls on one instance add to the same table.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using MqUtilsNET;
using CyneZo;

using MqCenCore;
using RecordImporter.Enums;

namespace RecordImporter
{
    public class ImportToDataTableConverter
    {
        /// <summary>
        /// Created once per instance and returned by each Convert call.
        /// </summary>
        private DataTable _dataTable;
        public IImportRecordConverter CustomConverter { get; set; }
        /// <summary>
        /// Public field, so it can be set after construction. It decides whether non-string
        /// reference properties become dotted sub-columns.
        /// </summary>
        public bool ConvertPropertiesInLowerLevels;

        /// <summary>
        /// Copies the converter's ConvertPropertiesInLowerLevels once, so later changes on the
        /// converter are not seen here. Without a converter, nesting is off.
        /// </summary>
        public ImportToDataTableConverter(IImportRecordConverter converter = null)
        {
            _dataTable = new DataTable();

            bool convertLevels = false;
            if(converter != null)
            {
                CustomConverter = converter;
                convertLevels = CustomConverter.ConvertPropertiesInLowerLevels;
            }
            ConvertPropertiesInLowerLevels = convertLevels;
        }

        /// <summary>
        /// Errors, including an empty list at sourceCollectionObjects[0], are logged, and whatever
        /// has been built so far is returned.
        /// </summary>
        public DataTable Convert<T>(IList<T> sourceCollectionObjects, ImportRule impRule)
        {
            try
            {
                // Zero or a negative value means no limit, per the check below.
                int maximumItems = impRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.MaximumItems);
                // Must come before ConvertDataRows so the converter's required fields can be found
                // there by name.
                AddMappedFieldsFromConverter(impRule);
                // Columns come only from the first object's runtime type. For a later object, any
                // property without a matching column is only logged.
                PropertyInfo[] topLevelPropertyInfos = sourceCollectionObjects[0].GetType().GetProperties();
                // Returns the same array it was given, so this keeps the top-level property list.
                topLevelPropertyInfos = CreateDataTableStructure(_dataTable, topLevelPropertyInfos, "");
                {
                    int count = 1;

                    foreach (T sourceObj in sourceCollectionObjects)
                    {
                        // The JSON dump of each object runs only at the developer log level.
                        if (MqEventLog.CurrentLogLevel == MqEventLog.EventLogLevel.DevErrorsInformation)
                        {
                            string s = VNString.JSON_Serialize(sourceObj);
                            MqEventLog.LogInformation("Converting source object:\n" + s + "\nto a data row.", MqEventLog.EventLogLevel.AdminSuccessesInformation);
                        }
                        // Rejected objects add no row and don't advance count.
                        if (CustomConverter == null || CustomConverter.ValidateAddDataRow(sourceObj))
                        {
                            var newRow = _dataTable.NewRow();

                            DataRow_LoadPropertyValues(newRow, topLevelPropertyInfos, sourceObj, "");
                            MqEventLog.LogInformation("Converted source object " + count + " to a data row.", MqEventLog.EventLogLevel.AdminSuccessesInformation);
                            _dataTable.Rows.Add(newRow);

                            count++;
                        }
                        // count is one past the rows added. With a limit of 3, the loop stops
                        // right after the third row is added (count 4 > 3).
                        if ((count > maximumItems) && (maximumItems > 0))
                        {
                            MqEventLog.LogInformation("Exiting the import because there's a limit of " + maximumItems, MqEventLog.EventLogLevel.Fatal);
                            break;
                        }
                    }
                }
                // Runs once over all rows after loading, not per row.
                ConvertDataRows(_dataTable, impRule);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return _dataTable;
        }
        /// <summary>
        /// Uses exact-type checks, so long, bool, decimal and other types fall to Unknown. The list
        /// test comes first. value must be non-null for the GetType calls, and callers check for
        /// null before calling.
        /// </summary>
        public static PropertyValueType GetValueType(object value)
        {
            if (value.IsList())
            {
                return PropertyValueType.CollectionType;
            }
            else if (value.GetType() == typeof(DateTime))
            {
                return PropertyValueType.DateTimeType;
            }
            else if (value.GetType() == typeof(int))
            {
                return PropertyValueType.IntegerType;
            }
            else if (value.GetType() == typeof(string))
            {
                return PropertyValueType.StringType;
            }
            else
            {
                return PropertyValueType.Unknown;
            }
        }

        /// <summary>
        /// Follows the same walk as CreateDataTableStructure, so each leaf property lands in the
        /// column of the same dotted name. Recursion passes the top-level sourceObj unchanged. The
        /// dotted path (for example Address.City) is resolved from it by
        /// ObjectPropertiesCollection.GetPropValue.
        /// </summary>
        private void DataRow_LoadPropertyValues<T>(DataRow row, PropertyInfo[] props, T sourceObj, string parentName)
        {
            foreach (var prop in props)
            {
                bool wasConverted = false;
                if (CustomConverter != null)
                {
                    // A true result means the converter has handled this property, so it is
                    // neither stored nor walked into.
                    wasConverted = CustomConverter.ConvertSourceValueToDataRowColumn(row, prop, sourceObj);
                }
                if (!wasConverted)
                {
                    // check if this is a custom type
                    if (prop.PropertyType != typeof(string) && !prop.PropertyType.IsValueType && ConvertPropertiesInLowerLevels)
                    {
                        // process lower levels
                        PropertyInfo[] subLevelPropertyInfos = prop.PropertyType.GetProperties();

                        // With nesting on, any non-string reference type, collections included, is
                        // walked into instead of stored.
                        if (subLevelPropertyInfos != null)
                        {
                            string newParentName = prop.Name;

                            if (parentName != "")
                            {
                                newParentName = parentName + "." + newParentName;
                            }
                            DataRow_LoadPropertyValues(row, subLevelPropertyInfos, sourceObj, newParentName);
                        }
                    }
                    else
                    {
                        string propertyName = prop.Name;
                        MqEventLog.LogInformation("Converting property " + propertyName + " normally.", MqEventLog.EventLogLevel.AdminSuccessesInformation);
                        if (parentName != "")
                        {
                            propertyName = parentName + "." + propertyName;
                        }
                        // Checks the dotted name, and a property with no column is only logged.
                        if (FieldExists(row, propertyName))
                        {
                            object val = ObjectPropertiesCollection.GetPropValue(propertyName, sourceObj);

                            if (val != null)
                            {
                                switch (GetValueType(val))
                                {
                                    case PropertyValueType.CollectionType:
                                        {
                                            // Stores what FirstInCollection returns for the
                                            // collection.
                                            row[propertyName] = sourceObj.FirstInCollection(prop, val);
                                            break;
                                        }
                                    case PropertyValueType.DateTimeType:
                                        {
                                            // Dates are written in the current culture's short
                                            // date form, without the time.
                                            row[propertyName] = ((DateTime)val).ToShortDateString();
                                            break;
                                        }
                                    case PropertyValueType.IntegerType:
                                        {
                                            // The int is assigned as is to a string-typed column.
                                            row[propertyName] = val;
                                            break;
                                        }
                                    case PropertyValueType.StringType:
                                        {
                                            row[propertyName] = val.ToString();
                                            break;
                                        }
                                    case PropertyValueType.Unknown:
                                        {
                                            // The cell stays unset for unknown types.
                                            MqEventLog.LogInformation(propertyName + " is type unknown.", MqEventLog.EventLogLevel.Error);
                                            break;
                                        }
                                }
                            }
                            else
                            {
                                if(FieldExists(row, propertyName))
                                {
                                    // A null property value becomes an empty string rather than
                                    // staying unset.
                                    row[propertyName] = string.Empty;
                                }
                            }
                            MqEventLog.LogInformation("Property " + propertyName + " converted to: " + row.Get(propertyName), MqEventLog.EventLogLevel.AdminSuccessesInformation);
                        }
                        else
                        {
                            MqEventLog.LogInformation(propertyName + " does not exist in the data table.", MqEventLog.EventLogLevel.AdminSuccessesInformation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reports false rather than throwing if the column lookup fails.
        /// </summary>
        private bool FieldExists(DataRow row, string fieldName)
        {
            bool exists = false;
            try
            {
                if (row.Table.Columns.Contains(fieldName))
                {
                    exists = true;
                }
            }
            catch (Exception)
            {
                exists = false;
            }
            return exists;
        }

        /// <summary>
        /// Adds a string column per leaf property, recursing with dotted names when nesting is on.
        /// A nested type with no properties adds no column. tSID and the converter's required
        /// fields are handled at every level, but name checks keep each one column only. The
        /// returned array is the props passed in, not the sub-level arrays.
        /// </summary>
        private PropertyInfo[] CreateDataTableStructure(DataTable dataTable, PropertyInfo[] props, string parentName)
        {
            if (props != null)
            {
                MqEventLog.LogInformation("Creating data table based on " + props.Count() + " object properties ", MqEventLog.EventLogLevel.AdminSuccessesInformation);
                // tSID is always created first. It is filled only if a property of that name or
                // the custom converter writes it.
                DataColumn col = new DataColumn("tSID");
                col.DataType = typeof(string);

                if (!dataTable.Columns.Contains(col.ColumnName))
                {
                    dataTable.Columns.Add(col);
                }

                foreach (var prop in props)
                {
                    MqEventLog.LogInformation("Processing property: " + prop.Name + ", Type: " + prop.PropertyType.ToString(), MqEventLog.EventLogLevel.AdminSuccessesInformation);
                    // check if this is a custom type
                    if (prop.PropertyType != typeof(string) && !prop.PropertyType.IsValueType && ConvertPropertiesInLowerLevels)
                    {
                        // process lower levels
                        PropertyInfo[] subLevelPropertyInfos = prop.PropertyType.GetProperties();

                        if (subLevelPropertyInfos != null && subLevelPropertyInfos.Length > 0)
                        {
                            string newParentName = prop.Name;
                            if (parentName != "")
                            {
                                newParentName = parentName + "." + newParentName;
                            }
                            subLevelPropertyInfos = CreateDataTableStructure(dataTable, subLevelPropertyInfos, newParentName);
                        }

                    }
                    else
                    {
                        string propertyName = prop.Name;

                        if (parentName != "")
                        {
                            propertyName = parentName + "." + propertyName;
                        }
                        AddColumn(dataTable, propertyName);
                    }
                }
                // Ensures columns for the converter's required fields exist even when no property
                // supplies them.
                if (CustomConverter != null && CustomConverter.RequiredMappedFields != null)
                {
                    foreach (MappedField reqFld in CustomConverter.RequiredMappedFields)
                    {
                        AddColumn(dataTable, reqFld.ExternalFieldName);
                    }
                }
            }
            return props;
        }

        /// <summary>
        /// Returns false with default(T) when obj is null or not a T.
        /// </summary>
        private static bool TryCast<T>(object obj, out T result)
        {
            if (obj is T)
            {
                result = (T)obj;
                return true;
            }

            result = default(T);
            return false;
        }

        /// <summary>
        /// Every column is typed string, and a name that already exists is left as it is.
        /// </summary>
        private static void AddColumn(DataTable dataTable, string colName)
        {
            if (!dataTable.Columns.Contains(colName))
            {
                DataColumn col = new DataColumn(colName);
                MqEventLog.LogInformation("Adding " + colName + " to the data table", MqEventLog.EventLogLevel.AdminSuccessesInformation);
                col.DataType = typeof(string);
                dataTable.Columns.Add(col);
            }
        }

        /// <summary>
        /// Does nothing without a custom converter. Every cell of every row goes to the converter,
        /// with a null mappedField where no rule field has the column's caption (case-insensitive).
        /// The log message notes unmapped columns for every row but per-column progress only for
        /// the first 10 records, and is written once at the end. An exception stops the remaining
        /// rows and skips that message.
        /// </summary>
        private void ConvertDataRows(DataTable records, ImportRule impRule)
        {
            try
            {
                string msg = "Optional conversion of values in the data rows.";

                if (records != null)
                {
                    if (CustomConverter != null)
                    {
                        msg += "# Rows: " + records.Rows.Count;
                        int count = 1;
                        foreach (DataRow record in records.Rows)
                        {
                            MappedDataRow mappedDataRow = new MappedDataRow(impRule.MappedFields, record);
                            foreach (DataColumn col in records.Columns)
                            {
                                MappedField mappedField = impRule.MappedFields.FirstOrDefault(f =>
                                f.ExternalFieldName.ToLower() == col.Caption.ToLower());

                                if (mappedField == null)
                                {
                                    msg += "\nNo mapped field found for data column " + col.Caption;
                                }

                                CustomConverter.ConvertMappedDataRowColumn(col, mappedDataRow, mappedField);
                                if (count <= 10)
                                {
                                    msg += "\nProcessed column [" + col.Caption + "] of record " + count;
                                }
                            }
                            count++;
                        }
                    }
                }
                MqEventLog.LogInformation(msg, MqEventLog.EventLogLevel.AdminSuccessesInformation);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        
        /// <summary>
        /// Adds to the rule each converter-required field not already present with the same
        /// external name (case-insensitive) and FieldID. It changes the caller's ImportRule, and
        /// the check keeps repeated calls from adding duplicates.
        /// </summary>
        private void AddMappedFieldsFromConverter(ImportRule impRule)
        {
            try
            {
                if(CustomConverter != null && CustomConverter.RequiredMappedFields != null)
                {
                    foreach(MappedField mappFld in CustomConverter.RequiredMappedFields)
                    {
                        if(impRule.MappedFields.FirstOrDefault(m => m.ExternalFieldName.ToLower() == mappFld.ExternalFieldName.ToLower()
                            && m.FieldID == mappFld.FieldID) == null)
                        {
                            impRule.MappedFields.Add(mappFld);
                        }
                    }
                }
            }
            catch(Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }
}
