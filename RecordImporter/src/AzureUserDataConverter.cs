/*
 * Converts Azure AD user rows for a user import rule. The required field list maps Graph user
 * property names onto user account fields. ConvertMappedDataRowColumn gives four fields special
 * handling before passing every column to a general UserDataConverter. Location text is resolved
 * to a location ID, an empty email is filled from the user name column, and an empty supervisor is
 * looked up through Graph's manager request. An organization is taken from the row, or from a
 * database table keyed by the group's display name, and is created when absent. Errors in each
 * step are logged and swallowed, leaving the row as it was at that point.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using CyneZo;
using MqUtilsNET;
using Microsoft.Graph;
using MqCenCore;

namespace RecordImporter
{

    /// <summary>
    /// One instance serves one group, because the group's display name is captured at construction
    /// for the organization fallback.
    /// </summary>
    internal class AzureUserDataConverter : IImportRecordConverter
    {
        private readonly Microsoft.Graph.GraphServiceClient _client;
        private readonly MqCenCore.MqCensusSessionCore _session;
        /// <summary>
        /// Handles the general conversion of every column after the Azure-specific handlers; it is
        /// created with a null second argument and given the same import rule.
        /// </summary>
        private readonly UserDataConverter _userDataConverter;
        private MqCenCore.ImportRule _importRule;
        /// <summary>
        /// Null until RequiredMappedFields is first read, then reused for the life of this
        /// instance.
        /// </summary>
        private List<MappedField> _requiredMappedFields;
        private string _group;

        public AzureUserDataConverter(MqCenCore.MqCensusSessionCore session, Microsoft.Graph.GraphServiceClient client, MqCenCore.ImportRule importRule, Microsoft.Graph.Group group)
        {
            _session = session;
            _client = client;
            _userDataConverter = new UserDataConverter(_session, null);
            _importRule = importRule;
            _userDataConverter.ImportRule = _importRule;
            // Only the display name is kept; GetFromOu matches it against the tname column with an
            // equality condition.
            _group = group.DisplayName;

        }

        #region IImportRecordConverter

        public bool ConvertPropertiesInLowerLevels => false;

        public ImportRule ImportRule { get => _importRule; set => _importRule = value; }

        public List<MappedField> RequiredMappedFields { get => _requiredMappedFields == null ? _requiredMappedFields = LoadRequiredMappedFields() : _requiredMappedFields; }

        /// <summary>
        /// Builds the fields that are always mapped from the external directory.
        /// </summary>
        /// <returns></returns>
        private List<MappedField> LoadRequiredMappedFields()
        {
            // Twenty fields are built, each tied to the import rule's ID as it stands when
            // RequiredMappedFields is first read.
            List<MappedField> mappedFields = new List<MappedField>();
            // External names are either literal Graph property names or the user account field's
            // own Name, so the converters index the source row by those column names.
            MappedField mappedField1 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "id", FieldID = UserAccount.DtsFields.ExternalID.ID };
            mappedFields.Add(mappedField1);

            MappedField mappedField2 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "givenName", FieldID = UserAccount.DtsFields.First_Name.ID };
            mappedFields.Add(mappedField2);

            MappedField mappedField3 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "surName", FieldID = UserAccount.DtsFields.Last_Name.ID };
            mappedFields.Add(mappedField3);

            MappedField mappedField4 = new MappedField(_session, _importRule.ID) { ExternalFieldName = UserAccount.DtsFields.Country.Name, FieldID = UserAccount.DtsFields.Country.ID };
            // CreateChoiceValIfMissing is set for country, state, office location, job title and
            // organization, while department depends on configuration.
            mappedField4.CreateChoiceValIfMissing = true;
            mappedFields.Add(mappedField4);

            MappedField mappedField5 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "state", FieldID = UserAccount.DtsFields.StateProv.ID };
            mappedField5.CreateChoiceValIfMissing = true;
            mappedFields.Add(mappedField5);

            MappedField mappedField6 = new MappedField(_session, _importRule.ID) { ExternalFieldName = UserAccount.DtsFields.PostalCode.Name, FieldID = UserAccount.DtsFields.PostalCode.ID };
            mappedFields.Add(mappedField6);

            MappedField mappedField7 = new MappedField(_session, _importRule.ID) { ExternalFieldName = UserAccount.DtsFields.City.Name, FieldID = UserAccount.DtsFields.City.ID };
            mappedFields.Add(mappedField7);

            MappedField mappedField8 = new MappedField(_session, _importRule.ID) { ExternalFieldName = UserAccount.DtsFields.StreetAddress_1.Name, FieldID = UserAccount.DtsFields.StreetAddress_1.ID };
            mappedFields.Add(mappedField8);

            MappedField mappedField9 = new MappedField(_session, _importRule.ID) { ExternalFieldName = UserAccount.DtsFields.EmployeeID.Name, FieldID = UserAccount.DtsFields.EmployeeID.ID };
            mappedFields.Add(mappedField9);

            MappedField mappedField10 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "businessPhones", FieldID = UserAccount.DtsFields.Phone_1.ID };
            mappedFields.Add(mappedField10);

            MappedField mappedField11 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "mobilePhone", FieldID = UserAccount.DtsFields.Phone_2.ID };
            mappedFields.Add(mappedField11);

            MappedField mappedField12 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "officeLocation", FieldID = UserAccount.DtsFields.Location.ID };
            mappedField12.CreateChoiceValIfMissing = true;
            mappedFields.Add(mappedField12);

            MappedField mappedField13 = new MappedField(_session, _importRule.ID) { ExternalFieldName = UserAccount.DtsFields.Department.Name, FieldID = UserAccount.DtsFields.Department.ID };
            mappedField13.CreateChoiceValIfMissing = false;
            // Department choices are created only when the rule record's AddNewUserDepts value is
            // exactly 1; any other value keeps the false set just above.
            if (_importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.AddNewUserDepts) == 1)
            {
                mappedField13.CreateChoiceValIfMissing = true;
            }
            mappedFields.Add(mappedField13);

            MappedField mappedField14 = new MappedField(_session, _importRule.ID) { ExternalFieldName = UserAccount.DtsFields.JobTitle.Name, FieldID = UserAccount.DtsFields.JobTitle.ID };
            mappedField14.CreateChoiceValIfMissing = true;
            mappedFields.Add(mappedField14);

            MappedField mappedField15 = new MappedField(_session, _importRule.ID) { ExternalFieldName = UserAccount.DtsFields.Groups.Name, FieldID = UserAccount.DtsFields.Groups.ID };
            mappedFields.Add(mappedField15);

            // Mail feeds both email and user name; when the rule maps both to the same column,
            // ConvertRecordField_Email sees that column as both empty and non-empty at once, which
            // cannot happen, so it changes nothing.
            MappedField mappedField16 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "Mail", FieldID = UserAccount.DtsFields.Email_1.ID };
            mappedFields.Add(mappedField16);

            MappedField mappedField17 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "Mail", FieldID = UserAccount.DtsFields.UserName.ID };
            mappedFields.Add(mappedField17);

            MappedField mappedField18 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "signInActivity", FieldID = UserAccount.DtsFields.LastLogonTime.ID };
            mappedFields.Add(mappedField18);

            MappedField mappedField19 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "EmployeeOrgData", FieldID = UserAccount.DtsFields.Organization.ID };
            mappedField19.CreateChoiceValIfMissing = true;
            mappedFields.Add(mappedField19);

            MappedField mappedField20 = new MappedField(_session, _importRule.ID) { ExternalFieldName = "Notes", FieldID = UserAccount.DtsFields.Comments.ID };
            mappedFields.Add(mappedField20);

            return mappedFields;
        }

        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow mappedRecord, MappedField mappedField)
        {
            try
            {
                // If any argument is null, the column is skipped without logging.
                if (col != null && mappedRecord != null && mappedField != null)
                {
                    // The before and after logs read the column by external name, so a row without
                    // that column throws here and the whole conversion of this column is skipped
                    // and logged.
                    MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(mappedRecord.VNDataRow.DataRow[mappedField.ExternalFieldName]));
                    // The special handlers rewrite the row value in place before the general
                    // converter runs, so that converter sees, for example, a location ID instead
                    // of location text.
                    if (mappedField.FieldID == UserAccount.DtsFields.Location.ID)
                    {
                        ConvertRecordField_Location(col, mappedRecord, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Email_1.ID)
                    {
                        ConvertRecordField_Email(col, mappedRecord, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Supervisor.ID)
                    {
                        ConvertRecordField_Supervisor(col, mappedRecord, mappedField, _importRule);
                    }
                    if (mappedField.FieldID == UserAccount.DtsFields.Organization.ID)
                    {
                        ConvertRecordField_Organization(col, mappedRecord, mappedField, _importRule);
                    }
               
                    // Runs for every column, including those just handled above.
                    _userDataConverter.ConvertMappedDataRowColumn(col, mappedRecord, mappedField);
                    MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName + "] value:" + MqCenUtils.IfNull(mappedRecord.VNDataRow.DataRow[mappedField.ExternalFieldName]));


                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Normal);
            }
        }

        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            // No source value is converted here; every property gets false.
            return false;
        }

        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            // Every source object is accepted.
            return true;
        }

        #endregion IImportRecordConverter

        private void ConvertRecordField_Email(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    // The user name column is found among the rule's mapped fields, not the
                    // required list; with no user name mapping the email is left alone.
                    var username = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.UserName.ID).FirstOrDefault();
                    // Example: an empty email with a non-empty user name copies that user name
                    // text into the email column, while an email that already has a value is never
                    // overwritten.
                    if (mappedField != null && username != null && MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]) == "" && MqCenUtils.IfNull(record.VNDataRow.DataRow[username.ExternalFieldName]) != "")
                    {
                        record.VNDataRow.DataRow[mappedField.ExternalFieldName] = MqCenUtils.IfNull(record.VNDataRow.DataRow[username.ExternalFieldName]);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Normal);
            }
        }

        private void ConvertRecordField_Location(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    string strVal = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);

                    // Empty location text leaves both columns untouched.
                    if (strVal != "")
                    {
                        VNLocation location = _session.Locations.FirstWithAnyKey(strVal);
                        // The raw text is saved to the External_Location column whether or not a
                        // match exists, so the row must have that column or the write throws and
                        // is logged.
                        record.VNDataRow.DataRow[UserAccount.DtsFields.External_Location.Name] = strVal;
                        // Example: text matching a location with ID 12 turns the mapped column
                        // into "12", while text with no match stays as the original text.
                        if (location != null)
                        {
                            strVal = location.ID.ToString();
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = strVal;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Normal);
            }
        }

        private void ConvertRecordField_Organization(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                // Runs only when the field allows creating missing values; the required
                // organization field sets this, so an organization mapping without it is left
                // untouched.
                if (col != null && record != null && mappedField.CreateChoiceValIfMissing)
                {
                    string strVal = MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]);
                    if (strVal == "")
                    {
                        // An empty row value falls back to the organization linked to this
                        // converter's group name.
                        strVal = GetFromOu(_group);
                    }
                    if (strVal != "")
                    {
                        // A fresh collection is built for each row.
                        OrganizationCollection organizations = new OrganizationCollection(_session);

                        // An existing organization keeps the name text in the column, while a
                        // missing one is created and the column receives Create's return value as
                        // a string instead.
                        if (!organizations.Exists(strVal))
                        {
                            UserAccountBase newOrganization = new UserAccountBase()
                            {
                                Name = strVal
                            };
                            strVal = organizations.Create(newOrganization).ToString();
                        }
                    }
                    // The value is written back even when empty, so an empty result leaves the
                    // column empty.
                    record.VNDataRow.DataRow[mappedField.ExternalFieldName] = strVal;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Normal);
            }
        }

        private string GetFromOu(string group)
        {
            string strTarget = "";
            try
            {

                // The query runs against the cenDat data store of the CenStar_DB project, and only
                // the first result table is read.
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.Select("nOrganization", "tblAD_OU");
                sql.AddEqualCondition("tname", group);
                foreach (DataRow row in _session.Projects
                    .Get(VNProject.ProjTemplate.CenStar_DB)
                    .DataStore(VNDataStore.DataStoreType.cenDat)
                    .ExecuteQuery(sql).Tables[0].Rows)
                {

                    // If several rows match, the last one with a positive ID wins; rows with zero
                    // or negative IDs are ignored, and when none remain the result is empty.
                    int cID = VNDataRow.GetL(row, "nOrganization");
                    if (cID > 0)
                    {
                        strTarget = _session.Organizations.Get(cID).Name;
                    }
                }
            }
            catch (Exception ex)
            {
                // A query or lookup failure is logged, and the method returns the name found so
                // far, or empty.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Normal);
            }
            return strTarget;
        }

        private void ConvertRecordField_Supervisor(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
        {
            try
            {
                if (col != null && record != null)
                {
                    // The Graph lookup key is the value in the column mapped to ExternalID, which
                    // the required list takes from the id property.
                    var externalID = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID.ID).FirstOrDefault();
                    // Only an empty supervisor value triggers the Graph request; an existing value
                    // is kept.
                    if (mappedField != null && externalID != null && MqCenUtils.IfNull(record.VNDataRow.DataRow[mappedField.ExternalFieldName]) == "")
                    {
                        String supervisor = "";
                        string userEmail = MqCenUtils.IfNull(record.VNDataRow.DataRow[externalID.ExternalFieldName]);
                        User manager = null;
                        if (userEmail != "")
                        {
                            try
                            {
                                Task<DirectoryObject> t = _client.Users[userEmail].Manager.Request().GetAsync();
                                int msTimeOut = 0;
                                // The loop waits in tenths of Max_Waiting and ends only once
                                // msTimeOut reaches Max_Waiting and the status is not Running;
                                // each Wait returns early once the task has finished. Example:
                                // with Max_Waiting 1000 the counter rises by 100 per pass, so
                                // there are at least ten passes, and more follow while the status
                                // is Running.
                                while (t.Status == TaskStatus.Running || msTimeOut < AzureConnector.Max_Waiting)
                                {
                                    msTimeOut += AzureConnector.Max_Waiting / 10;
                                    t.Wait(AzureConnector.Max_Waiting / 10);
                                }
                                // A request that faulted or has not finished leaves manager null, so
                                // the field is left unchanged.
                                if (t.Status == TaskStatus.RanToCompletion)
                                {
                                    // The cast throws if the manager object is not a User, which
                                    // the catch below treats as having no manager.
                                    manager = (User)t.Result;
                                }
                                if (manager != null)
                                {
                                    supervisor = manager.DisplayName;
                                }
                            }
                            catch
                            {
                                // A failed request, including a faulted task rethrown by Wait,
                                // ends here and leaves the supervisor empty.
                                MqEventLog.LogInformation("User " + userEmail + " doesn't have a manager");
                            }
                        }
                        // Only a non-empty manager display name is written; otherwise the column
                        // stays empty.
                        if (supervisor != "")
                        {
                            record.VNDataRow.DataRow[mappedField.ExternalFieldName] = supervisor;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Normal);
            }
        }
    }
}
