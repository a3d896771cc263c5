/*
 * Rewrites the DataTable rows of OneRoster users in place before they are imported. ConvertAll
 * walks every row. When a school location is given, it overwrites the mapped Location column with
 * that location's full name and blanks any non-empty mapped homeroom-teacher column. Each row is
 * then wrapped in a MappedDataRow built from the rule's mapped fields. Every column is passed
 * through UserDataConverter with the mapped field whose external name matches the column caption,
 * ignoring case. Any exception is logged and ends the pass for the remaining rows.
 */
#region Using

using System;
using System.Linq;
using System.Data;
using MqCenCore;
using MqUtilsNET;

#endregion

namespace RecordImporter
{
    class OneRosterDataConverter
    {
        /// <summary>
        /// Only the DataTable is changed; the MappedDataRow built for each row is not kept or
        /// returned. Staff imports pass a null location, so for them only the per-column conversion
        /// runs.
        /// </summary>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation schoolLocation)
        {
            try
            {
                // One converter serves every row. Setting ImportRule makes the column conversion
                // use this rule's settings.
                UserDataConverter converter = new UserDataConverter(session, null);
                converter.ImportRule = rule;

                if (records != null)
                {
                    foreach (DataRow row in records.Rows)
                    {
                        if (schoolLocation != null)
                        {   //get the school location (convert from short to full) and clear the homeroom teacher
                            //find and convert location
                            MappedField mappedLocationField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            // The field is found by field ID, but the row is indexed by
                            // ExternalFieldName. If the table lacks a column of that name, the
                            // indexer throws and the catch abandons all remaining rows.
                            if (mappedLocationField != null)
                            {
                                MqEventLog.LogInformation("Before convert, loc value = " + row[mappedLocationField.ExternalFieldName].IfNull());
                                // The full name depends only on the school, so every row of the
                                // table gets the same value.
                                var locValue = schoolLocation.ResolveFullName(3);
                                row[mappedLocationField.ExternalFieldName] = locValue;
                                MqEventLog.LogInformation("After convert, loc value = " + row[mappedLocationField.ExternalFieldName].IfNull());
                            }
                            //find the homeroom teacher and clear its value
                            MappedField mappedHomeroomTeacherField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (mappedHomeroomTeacherField != null)
                            {
                                var teacherLastFirstName = row[mappedHomeroomTeacherField.ExternalFieldName].IfNull();
                                // Only a non-empty teacher value is replaced, and it becomes an
                                // empty string.
                                if (teacherLastFirstName != "")
                                {
                                    var teacherSourceId = "";
                                    MqEventLog.LogInformation("Before convert, teacher value = " + teacherLastFirstName);
                                    row[mappedHomeroomTeacherField.ExternalFieldName] = teacherSourceId;
                                    MqEventLog.LogInformation(" After convert, teacher value = " + row[mappedHomeroomTeacherField.ExternalFieldName].IfNull());
                                }
                            }
                        }

                        MappedDataRow newRow = new MappedDataRow(rule.MappedFields, row);
                        foreach (DataColumn col in records.Columns)
                        {
                            // A column with no mapping gets a null field, and that null is passed
                            // to the converter as is.
                            MappedField field = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            converter.ConvertMappedDataRowColumn(col, newRow, field);
                        }

                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }
}
