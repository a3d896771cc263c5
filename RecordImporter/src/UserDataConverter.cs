/*
 * Converts mapped user-import values in a data row before they are stored.
 * ConvertMappedDataRowColumn sends department and job title fields to converters that create
 * missing roles, then passes every field through a choice-value conversion that swaps external
 * aliases for choice names. All three converters share one DataConverter cache keyed by external
 * field name and source value. A value resolved for one row is therefore reused for later rows
 * without repeating the role or choice lookups.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Reflection;
using CyneZo;

namespace RecordImporter
{

    internal class UserDataConverter : IImportRecordConverter
    {
        MqCensusSessionCore _session;
        /// <summary>
        /// Holds that shared cache; passing one in lets several converters share it, otherwise a
        /// new one is made.
        /// </summary>
        DataConverter _dataConverter;
        public System.Collections.Generic.List<MappedField> RequiredMappedFields { get; set; }
        public bool ConvertPropertiesInLowerLevels { get { return false; } }
        public ImportRule ImportRule { get; set; }

        public UserDataConverter(MqCensusSessionCore session, DataConverter dataConverter = null)
        {
            _session = session;
            _dataConverter = dataConverter;
            if (_dataConverter == null)
            {
                _dataConverter = new DataConverter();
            }
        }

        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            try
            {
                // A null DataRow would make the indexer in the log line fail, so it is checked
                // with the other arguments; when any of them is null, nothing is converted.
                if (col != null && record != null && mappedField != null && record.VNDataRow.DataRow != null)
                {

                    MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]), MqEventLog.EventLogLevel.Highest);

                    // The role converters run first and the choice conversion runs last on their
                    // output, so the choice step sees the department value as the role converter
                    // left it.
                    if (mappedField.FieldID == UserAccount.DtsFields.Department.ID)
                        ConvertRecordField_Department(col, record, mappedField, ImportRule);

                    if (mappedField.FieldID == UserAccount.DtsFields.JobTitle.ID)
                        ConvertRecordField_Job(col, record, mappedField, ImportRule);
                    ConvertMappedField_ChoiceValue(col, record, mappedField);

                    MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]), MqEventLog.EventLogLevel.Highest);
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }
        }



        /// <summary>
        /// Runs only when the mapped field allows creating missing values. On a cache miss it adds
        /// a department role if none exists with that name and uses the string form of what Add
        /// returns. Either way the original value is cached against the result, so a second row
        /// with "Sales" skips the role manager. Empty values are written back unchanged.
        /// </summary>
        private void ConvertRecordField_Department(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    string sourceRecordValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (sourceRecordValue != "") {
                        string lookupValue = sourceRecordValue;
                        if (!_dataConverter.LookupMatch(mappedField.ExternalFieldName, lookupValue, ref sourceRecordValue)) {
                            RolesMgr rolesManager = new RolesMgr(_session);
                            if(!rolesManager.Exists(Role.Type.Department, sourceRecordValue))
                            {
                                sourceRecordValue = rolesManager.Add(Role.Type.Department, sourceRecordValue).ToString();
                            }
                            _dataConverter.AddMatch(mappedField.ExternalFieldName, lookupValue, sourceRecordValue);
                        }
                    }

                    // Written back whether or not the value changed.
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = sourceRecordValue;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }
        }

        /// <summary>
        /// Same steps as the department converter, applied to job roles.
        /// </summary>
        private void ConvertRecordField_Job(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {

            try
            {
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    string sourceRecordValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (sourceRecordValue != "")
                    {
                        string lookupValue = sourceRecordValue;
                        if (!_dataConverter.LookupMatch(mappedField.ExternalFieldName, lookupValue, ref sourceRecordValue))
                        {
                            RolesMgr rolesManager = new RolesMgr(_session);
                            if (!rolesManager.Exists(Role.Type.Job, sourceRecordValue))
                            {
                                sourceRecordValue = rolesManager.Add(Role.Type.Job, sourceRecordValue).ToString();
                            }
                            _dataConverter.AddMatch(mappedField.ExternalFieldName, lookupValue, sourceRecordValue);
                        }
                    }

                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = sourceRecordValue;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

            }
        }

        /// <summary>
        /// Always returns false without touching the row.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            return false;
        }

        /// <summary>
        /// Accepts every source object.
        /// </summary>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            return true;
        }

        /// <summary>
        /// Applies only to single- or multi-choice fields of the users project; other fields keep
        /// their text. On a cache miss the source value is looked up as an alias. A found ID that
        /// is neither 0 nor the not-found marker swaps in the choice name; otherwise the source
        /// text stays. The result is cached in both cases, so an unknown alias is not looked up
        /// again. This method has no catch of its own, so its errors reach the caller's catch.
        /// </summary>
        private void ConvertMappedField_ChoiceValue(DataColumn col, MappedDataRow record, MappedField mappedField)
        {
            if (col != null && record != null)
            {
                VNProject userProject = _session.Projects.GetUsersProject();
                if (userProject != null)
                {
                    Field dtsField = userProject.Fields.GetField(mappedField.FieldID);
                    if (dtsField != null)
                    {
                        if (dtsField.DataType == DataType.SingleChoice || dtsField.DataType == DataType.MultiChoice)
                        {
                            string sourceRecordValue = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                            if (sourceRecordValue != "")
                            {
                                string lookupValue = sourceRecordValue;
                                if (!_dataConverter.LookupMatch(mappedField.ExternalFieldName, lookupValue, ref sourceRecordValue))
                                {
                                    //Just try to convert external values to dts values
                                    int dtsId;
                                    string dtsNameValue = dtsField.ChoiceValues.FirstNameFromAlias(sourceRecordValue, out dtsId);
                                    if (dtsId != 0 && dtsId != ChoiceTable.ID_NotFound)
                                    {
                                        sourceRecordValue = dtsNameValue;
                                    }
                                    _dataConverter.AddMatch(mappedField.ExternalFieldName, lookupValue, sourceRecordValue);
                                }
                            }

                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = sourceRecordValue;
                        }
                    }
                }
            }
        }
    }
}
