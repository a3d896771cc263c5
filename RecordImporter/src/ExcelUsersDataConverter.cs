/*
 * Rewrites the location and organization cells of each imported user row in place, then hands
 * every column to a UserDataConverter. For each row, a non-empty location text is resolved to a
 * location ID. It looks first in the match cache of the shared DataConverter, then by key, then
 * through FindMatchOrCreateInLevel, and caches the result under the column name and original text.
 * Organization cells go through ConvertRecordField_Organization only when the rule maps the
 * organization field and the sheet has that column. Any exception is logged and stops the
 * remaining rows, while rows already changed stay changed.
 */
using System;
using System.Data;

using MqUtilsNET;

using MqCenCore;
using CyneZo;
using System.Linq;

namespace RecordImporter
{
    class ExcelUsersDataConverter : ExcelDataConverter
    {
        /// <summary>
        /// A null records table converts nothing. A null rule throws at the first MappedFields
        /// read, and that exception is only logged.
        /// </summary>
        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule)
        {
            try
            {
                // Worked out once before the loop, so the column check is not repeated for each
                // row.
                bool includesOrgVals = false;
                DataConverter dataConverter = new DataConverter();
                // dataConverter is the same object handed to userConverter, and its match cache
                // lasts for this whole call.
                UserDataConverter userConverter = new UserDataConverter(session, dataConverter);
                userConverter.ImportRule = rule;
                Field locationField = session.Projects.GetUsersProject().Fields.GetField(MqCenCore.UserAccount.DtsFields.Location);
                if (records != null)
                {
                    MappedField orgMapFld = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Organization.ID).FirstOrDefault();

                    if (orgMapFld != null)
                    {
                        // A rule may map the organization field while the sheet has no such
                        // column, and then organizations are left alone.
                        includesOrgVals = records.Columns.Contains(orgMapFld.ExternalFieldName);
                    }
                    foreach (DataRow record in records.Rows)
                    {
                        MappedField locMapFld = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID)
                                                                .FirstOrDefault();

                        // As for the organization, a location column the sheet lacks is skipped.
                        if (locMapFld != null && records.Columns.Contains(locMapFld.ExternalFieldName))
                        {
                            MqEventLog.LogInformation("ExcelUserDataConverter.ConvertAll Before convert, loc value = " + record[locMapFld.ExternalFieldName].IfNull(), MqEventLog.EventLogLevel.AdminSuccessesInformation);
                            string extLoc = record[locMapFld.ExternalFieldName].IfNull();

                            // Empty cells skip the lookup and are written back as an empty string.
                            if (extLoc != "")
                            {
                                var origExtLoc = extLoc;
                                // The cache is keyed by column name and original text. On a hit,
                                // the ref argument carries the cached value back into extLoc and
                                // no search runs.
                                if (!dataConverter.LookupMatch(locMapFld.ExternalFieldName, origExtLoc, ref extLoc))
                                {
                                    VNLocationCollection locs = session.Locations;
                                    MqEventLog.LogInformation("Looking by name for " + extLoc, MqEventLog.EventLogLevel.AdminSuccessesInformation);
                                    var foundLoc = locs.FirstWithAnyKey(extLoc);
                                    if (foundLoc == null)
                                    {
                                        MqEventLog.LogInformation("Looking by alias for " + extLoc, MqEventLog.EventLogLevel.AdminSuccessesInformation);
                                        // Second attempt, reached only when FirstWithAnyKey finds
                                        // nothing.
                                        foundLoc = locs.FindMatchOrCreateInLevel(extLoc, null, locationField, false);
                                    }
                                    // If both searches return null, extLoc keeps the raw text, and
                                    // that text is cached too, so later rows with the same text
                                    // skip the search. Example: "Main Office" found with ID 12
                                    // turns the cell into "12" and caches "Main Office" -> "12".
                                    if (foundLoc != null)
                                    {
                                        extLoc = foundLoc.ID.ToString();
                                    }
                                    dataConverter.AddMatch(locMapFld.ExternalFieldName, origExtLoc, extLoc);
                                }
                            }
                            record[locMapFld.ExternalFieldName] = extLoc;
                            MqEventLog.LogInformation("ExcelUserDataConverter.ConvertAll, After convert, loc value = " + record[locMapFld.ExternalFieldName].IfNull(), MqEventLog.EventLogLevel.AdminSuccessesInformation);
                        }
                        if (orgMapFld != null)
                        {
                            if (includesOrgVals)
                            {
                                ConvertRecordField_Organization(record, orgMapFld, rule, session);
                            }
                        }
                        // Built after the in-place edits, so the user converter sees the resolved
                        // location IDs and organization values.
                        MappedDataRow mappedDataRow = new MappedDataRow(rule.MappedFields, record);
                        foreach (DataColumn col in records.Columns)
                        {
                            // Column caption and the rule's external name are compared
                            // case-insensitively. A column with no mapping passes a null
                            // mappedField.
                            MappedField mappedField = rule.MappedFields.FirstOrDefault(f =>
                            f.ExternalFieldName.ToLower() == col.Caption.ToLower());

                            userConverter.ConvertMappedDataRowColumn(col, mappedDataRow, mappedField);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Acts only when the mapping allows creating missing values, and otherwise leaves the cell
        /// untouched. A name that already exists leaves the cell as the name. A new one is created,
        /// and the cell gets what Create returns, as a string.
        /// </summary>
        private void ConvertRecordField_Organization(DataRow record, MappedField mappedField, ImportRule rule, MqCensusSessionCore session)
        {
            try
            {
                if (mappedField != null)
                {
                    if (record != null)
                    {
                        if (mappedField.CreateChoiceValIfMissing)
                        {
                            string val = record[mappedField.ExternalFieldName].IfNull();
                            if (val != "")
                            {
                                if (!session.Organizations.Exists(val))
                                {
                                    var newOrg = new UserAccountBase();
                                    newOrg.Name = val;
                                    val = session.Organizations.Create(newOrg).ToString();
                                }
                            }
                            record[mappedField.ExternalFieldName] = val;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed here, so ConvertAll carries on with the same
                // row.
                MqEventLog.LogError(e);
            }
        }
    }
}
