/*
 * Turns data into ADO XML files by way of a disconnected ADODB recordset. A CSV file is loaded
 * into a DataTable and converted as a whole. A list of objects is instead read by reflection:
 * every public property becomes a 500-character wide-string column, alongside any extra named
 * fields, the required mapped fields of a custom converter and a tSID column. Each object is
 * wrapped in a ConvertibleObject, which asks the IDataFieldConverter whether to add it and whether
 * a property needs custom conversion, then writes text values into a new record; fixed field
 * values are then written onto that record. Errors are logged through MqEventLog rather than
 * thrown.
 */
using ADODB;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// Serves as its own default IDataFieldConverter: its virtual hooks accept every object and
    /// mark no property for custom conversion, so output changes only through a subclass or
    /// CustomConverter.
    /// </summary>
    public class Converter : IDataFieldConverter
	{
        /// <summary>
        /// Set from T on each ObjectsToRecordset call and used only in log messages.
        /// </summary>
        Type _sourceObjectType;
        /// <summary>
        /// When set, it replaces this instance as the converter for every object, and its
        /// RequiredMappedFields add columns to the recordset.
        /// </summary>
        public IDataFieldConverter CustomConverter { get; set; }
        public FieldValueCollection AdditionalFieldValues { get; set; }
        public List<MappedField> RequiredMappedFields { get; set; }

        /// <summary>
        /// Exceptions are logged, not rethrown, so a caller gets no sign of failure, and a null
        /// table from the CSV reader writes no file. Column types are logged once as DataTable
        /// types and again as the ADO types they become after conversion.
        /// </summary>
        public void ConvertCSVToXML(string csvFile, ExtDataConversionParams conversionParams)
        {
            try
            {

                string outputFilepath = Path.Combine(conversionParams.OutputFolderPath, conversionParams.OutputFileName);

                MqEventLog.LogInformation("Converting csv from " + csvFile + " into XML file:" + outputFilepath);

                DataTable tbl = CSV.CSVFileToDataSet(csvFile);
                if (tbl != null)
                {
                    foreach (var item in tbl.Columns)
                    {
                        var col = (DataColumn)item;
                        MqEventLog.LogInformation(col.ColumnName + " is a " + col.DataType);
                    }

                    ADODB.Recordset rs = new VNDataTable(tbl).ConvertToRecordset();
                    foreach (var item in rs.Fields)
                    {
                        var fd = (ADODB.Field)item;
                        MqEventLog.LogInformation(fd.Name + " is a " + fd.Type);
                    }

                    XML.RecordsetToADOXML(rs, outputFilepath);
                }

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Writes the file only when the recordset holds at least one record, so a list whose
        /// objects are all rejected by ValidateAdd leaves no output file. The additional column
        /// names come from conversionParams, while their values come from the AdditionalFieldValues
        /// property.
        /// </summary>
        public void ConvertToXML<T>(IList<T> sourceCollectionObjects, ExtDataConversionParams conversionParams)
		{

            try
			{
                string outputFilepath = Path.Combine(conversionParams.OutputFolderPath, conversionParams.OutputFileName);

                MqEventLog.LogInformation("Converting objects into file:" + outputFilepath);

                ADODB.Recordset rs = null;
                if (sourceCollectionObjects != null)
				{
                    rs = ObjectsToRecordset<T>(sourceCollectionObjects, conversionParams.AdditionalFields, AdditionalFieldValues);

                    MqEventLog.LogInformation("recordset.RecordCount: " + rs.RecordCount);
                    if (rs.RecordCount > 0)
					{
                        XML.RecordsetToADOXML(rs, outputFilepath);
                    }
				}
			}

			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
			}
		}

		/// <summary>
		/// The property list is taken from the runtime type of the first element and reused for
		/// every element, so all elements are read through that one property set. For a null or
		/// empty list the result is null; after an exception, whatever recordset was built so far
		/// is returned.
		/// </summary>
		public ADODB.Recordset ObjectsToRecordset<T>(IList<T> sourceCollectionObjects, IList<string> additionalFields, FieldValueCollection additionalFldValues)
		{
            ADODB.Recordset rs = null;
			try
			{
                _sourceObjectType = typeof(T);
                MqEventLog.LogInformation("Converting objects from type:" + _sourceObjectType.Name);

                if (sourceCollectionObjects != null && sourceCollectionObjects.Count > 0)
				{
                    PropertyInfo[] objProps = sourceCollectionObjects[0].GetType().GetProperties();
					rs = CreateRSToSave(objProps, additionalFields);

					foreach (T obj in sourceCollectionObjects)
					{
                        ConvertibleObject<T> convObj = new ConvertibleObject<T>(obj, CustomConverter ?? this);
						convObj.ConvertToRecord(rs, objProps);
                        SaveRecordCustomFields(rs, additionalFldValues);
                    }
				}
				else
					MqEventLog.LogInformation("No objects in the collection of " + _sourceObjectType);
			}
			catch (Exception exc)
			{
				MqEventLog.LogError(exc);
			}
            return rs;
		}
        /// <summary>
        /// Writes each fixed value into the current record, which after ConvertToRecord is normally
        /// the record it just added. The column name is looked up by ID through the project's field
        /// definitions, and values whose field has no matching column are skipped; the EOF check
        /// skips an empty recordset.
        /// </summary>
        void SaveRecordCustomFields(Recordset recordset, FieldValueCollection fldValues)
        {
            if (recordset != null && fldValues != null && recordset.EOF == false)
            {
                foreach (MqCenCore.FieldValue fldValue in fldValues)  
                { 
                    CyneZo.Field fld = fldValues.Project.Fields.GetField(fldValue.ID);
                    if (MqCenUtils.FieldExistsInRec(recordset, fld.Name))
                    {
                        recordset.Fields[fld.Name].Value = fldValue.Value;
                    }
                }
                recordset.Update();
            }
        }

        public static string RemoveSpecialCharacters(string str)
        {
            return str;
        }

        /// <summary>
        /// Builds a fabricated, connectionless recordset with a client-side keyset cursor and
        /// optimistic locking, so records can be added and updated in memory. Fields have to be
        /// appended before Open, which is why CreateRSFields runs first.
        /// </summary>
        private Recordset CreateRSToSave(PropertyInfo[] objProps, IList<string> additionalFields)
        {
            Recordset recordset = new Recordset();
            recordset.ActiveConnection = null;
            recordset.CursorLocation = CursorLocationEnum.adUseClient;
            recordset.CursorType = CursorTypeEnum.adOpenKeyset;
            recordset.LockType = LockTypeEnum.adLockOptimistic;
            CreateRSFields(recordset, objProps, additionalFields);
            recordset.Open(Type.Missing, Type.Missing);
            return recordset;
        }

		/// <summary>
		/// Column order is: additional fields, then the custom converter's required mapped fields
		/// by external name, then tSID, then one column per property. Every column is adVarWChar of
		/// size 500, so all values are stored as text.
		/// </summary>
		private void CreateRSFields(Recordset recordset, PropertyInfo[] props, IList<string> additionalFields)
		{
            if (additionalFields != null)
			{
				foreach (var field in additionalFields)
				{
					recordset.Fields.Append(field, DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified, Type.Missing);
				}
			}

            if (CustomConverter != null && CustomConverter.RequiredMappedFields != null)
            {
                foreach (MappedField fld in CustomConverter.RequiredMappedFields)
                {
					recordset.Fields.Append(fld.ExternalFieldName, DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified, Type.Missing);
				}
            }

			recordset.Fields.Append("tSID", DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified, Type.Missing);

			foreach (PropertyInfo prop in props)
			{
				MqEventLog.LogInformation("Adding field to recordset: " + prop.Name);
				recordset.Fields.Append(prop.Name, DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified, Type.Missing);
			}
		}
		/// <summary>
		/// Default hooks: no property is an exception, Convert yields an empty value and no extra
		/// field, and every object is accepted.
		/// </summary>
		public virtual bool IsException(PropertyInfo sourcePropInfo)
        {
            return false;
        }

        public virtual string Convert<T>(T sourceObj, object sourceValue, PropertyInfo sourcePropInfo, object targetConvertedValues, ref string targetFieldName, out string additionalTargetFieldName)
        {
            additionalTargetFieldName = "";
            return "";
        }

        public virtual bool ValidateAdd<T>(T sourceValue)
        {
            return true;
        }
    }

    /// <summary>
    /// Wraps one source object and copies its properties into a new record of a recordset, leaving
    /// per-property decisions to the supplied converter.
    /// </summary>
    internal class ConvertibleObject<T>
	{
        T _objToConvert;
        IDataFieldConverter _converter;

        /// <summary>
        /// Categories that choose how a property value is turned into text; a value of the Unknown
        /// category is written as an empty string.
        /// </summary>
        private enum DataType
        {
            IntegerType,
            StringType,
            CollectionType,
            DateTimeType,
            Unknown
        }

        public ConvertibleObject(T objToConvert, IDataFieldConverter converter)
		{
            _objToConvert = objToConvert;
            _converter = converter;
        }

        /// <summary>
        /// AddNew and Update bracket the copy, so the record is saved even when some properties
        /// failed, because CopyValuesToRS and CopyPropertyValueToRS log their own errors.
        /// </summary>
        public void ConvertToRecord(Recordset recordset, PropertyInfo[] props)
        {
            try
            {
                // The converter is the owning Converter's custom converter, else the Converter
                // itself. If ValidateAdd returns false, the object produces no record.
                if (_converter != null && _converter.ValidateAdd<T>(_objToConvert))
                {
                    recordset.AddNew(Type.Missing, Type.Missing);
                    CopyValuesToRS(recordset, props);
                    recordset.Update(Type.Missing, Type.Missing);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        void CopyValuesToRS(Recordset recordset, PropertyInfo[] props)
        {
            try
            {
                // Each property is caught separately inside CopyPropertyValueToRS, so one bad
                // property does not stop the rest from being copied.
                foreach (var prop in props)
                {
                    CopyPropertyValueToRS(recordset, prop);
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// A property is handled only when a column of its name exists. If the converter claims it
        /// through IsException, Convert supplies the text, may rename the target column through
        /// recfldName and may name a second column that receives the same text. Otherwise the value
        /// is formatted by its type, and a null value becomes an empty string.
        /// </summary>
        void CopyPropertyValueToRS(Recordset recordset, PropertyInfo property)
        {
            try
            {
                bool handleRound = true;

                if (MqCenUtils.FieldExistsInRec(recordset, property.Name))
                {
                    object propValue = property.GetValue(_objToConvert);
                    string recvalue = "";
                    string recfldName = property.Name;
                    string additionalTargetFieldName = "";

                    if (_converter != null && _converter.IsException(property))
                    {
                        recvalue = _converter.Convert(_objToConvert, propValue, property,recordset, ref recfldName, out additionalTargetFieldName);
                        handleRound = false;
                    }

                    if (handleRound)
                    {
                        if (propValue != null)
                        {
                            switch (GetValueType(propValue))
                            {
                                case DataType.IntegerType:
                                    // Unboxing to int holds because GetValueType matched the exact
                                    // type int; for 42 the text is "42".
                                    recvalue = ((int)propValue).ToString();
                                    break;
                                case DataType.StringType:
                                    recvalue = (propValue.ToString());
                                    break;
                                case DataType.CollectionType:
                                    // For a List<string> holding "a" and "b", only "a" is written.
                                    recvalue = ManageCollectionTypes(_objToConvert, property, propValue);
                                    break;
                                case DataType.DateTimeType:
                                    // ToShortDateString follows the current culture, so the same
                                    // date can be written differently on different machines.
                                    recvalue = ((DateTime)propValue).ToShortDateString();
                                    break;
                            }
                        }
                        else
                            recvalue = string.Empty;
                    }

                    recvalue = Converter.RemoveSpecialCharacters(recvalue);

                    // Checked again because Convert may have changed the target name to a column
                    // that does not exist.
                    if (MqCenUtils.FieldExistsInRec(recordset, recfldName))
                    {
                        recordset.Fields[recfldName].Value = recvalue;
                    }
                    else
                        MqEventLog.LogWarning("[" + recfldName + "] doesn't exist in the target recordset.");


                    if (!string.IsNullOrEmpty(additionalTargetFieldName))
                    {
                        if (MqCenUtils.FieldExistsInRec(recordset, additionalTargetFieldName))
                        {
                            recordset.Fields[additionalTargetFieldName].Value = recvalue;
                        }
                        else
                            MqEventLog.LogWarning("[" + additionalTargetFieldName + "] doesn't exist in the target recordset.");
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }
        
        /// <summary>
        /// Lists are tested first, so arrays and other IList values count as collections. Only the
        /// exact types int, DateTime and string are recognised, so long, bool or decimal values
        /// fall to Unknown.
        /// </summary>
        DataType GetValueType(object value)
        {
            if (IsList(value))
                return DataType.CollectionType;

            if (value.GetType() == typeof(DateTime))
                return DataType.DateTimeType;

            if (value.GetType() == typeof(int))
                return DataType.IntegerType;

            if (value.GetType() == typeof(string))
                return DataType.StringType;

            return DataType.Unknown;
        }

        bool IsList(object value)
        {
            return (value is IList || IsGenericList(value));
        }

        bool IsGenericList(object value)
        {
            var type = value.GetType();
            return type.IsGenericType && typeof(List<>) == type.GetGenericTypeDefinition();
        }


        /// <summary>
        /// Returns the text of the first element when that element is a string; an empty collection
        /// gives an empty string.
        /// </summary>
        string ManageCollectionTypes(object obj, PropertyInfo property, object value)
        {
            // at this point, properties we want to print are only lists. This is what we need to improve to make this app most generic
            string recvalue = string.Empty;
            IList collection = (IList)value;
            if (collection.Count > 0)
            {
                object firstValue = ((IEnumerable<object>)property.GetValue(obj)).FirstOrDefault();

                if (TryCast<string>(firstValue, out recvalue))
                    recvalue = firstValue.ToString();
            }
            return recvalue;
        }

        /// <summary>
        /// A null obj fails the is test, so the method returns false and sets result to the default
        /// value.
        /// </summary>
        static bool TryCast<T0>(object obj, out T0 result)
        {
            if (obj is T0)
            {
                result = (T0)obj;
                return true;
            }
            result = default(T0);
            return false;
        }
   }

}
