/*
 * Converts Google Directory User objects into user account import rows and decides which users get
 * imported. ConvertSourceValueToDataRowColumn flattens selected User properties into columns named
 * after user account fields. RequiredMappedFields supplies the matching field mappings.
 * ConvertMappedDataRowColumn then runs each mapped column through a shared UserDataConverter,
 * adding group resolution for the organizational unit column. ValidateAddDataRow filters users by
 * archive state, resolved groups and a stored query. The primary domain is looked up through the
 * DirectoryService once, cached in _mainDomain and reused by every group lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using CyneZo;
using static RecordImporter.UserDataConverter;

namespace RecordImporter
{
    /// <summary>
    /// Implements IImportRecordConverter for users read through the Admin Directory API.
    /// ConvertPropertiesInLowerLevels is false, so nested User properties are flattened by property
    /// name in ConvertSourceValueToDataRowColumn instead.
    /// </summary>
    public class GoogleUserDataConverter : IImportRecordConverter
    {
        private MqCensusSessionCore _session;
        private ImportRule _importRule ;
        /// <summary>
        /// Built lazily from _importRule on the first read of RequiredMappedFields and never
        /// rebuilt, so later ImportRule changes do not alter it.
        /// </summary>
        private List<MappedField> _requiredMappedFields;
        private DirectoryService _directorySvc;
        /// <summary>
        /// Cached primary domain name, filled on the first GetMainDomain call that finds domains
        /// and reused afterwards.
        /// </summary>
        private string _mainDomain;
        /// <summary>
        /// Generic user converter, created with a null second argument. The constructor and the
        /// ImportRule setter keep its ImportRule in step with this class.
        /// </summary>
        private UserDataConverter _userDataConverter;
        /// <summary>
        /// Names of the User properties that ConvertSourceValueToDataRowColumn handles; any other
        /// property name falls to the default branch, which returns false.
        /// </summary>
        const string PROP_NAME = "Name";
        const string PROP_ADDRESSES = "Addresses";
        const string PROP_EXT_IDS = "ExternalIds";
        const string PROP_PHONES = "Phones";
        const string PROP_LOCATIONS = "Locations";
        const string PROP_ORGANIZATIONS = "Organizations";

        public GoogleUserDataConverter(MqCensusSessionCore session, ImportRule rule, DirectoryService directorySvc)
        {
            _session = session;
            _importRule = rule;
            _directorySvc = directorySvc;
            _userDataConverter = new UserDataConverter(_session, null);
            _userDataConverter.ImportRule = _importRule;
        }

 
        /// <summary>
        /// Logs the external column value before and after conversion. For the organizational unit
        /// field, groups are resolved first and written to the Groups field; the shared converter
        /// then handles the column itself. Null arguments make it do nothing. Exceptions are logged
        /// and swallowed, so a failed column leaves the row as it was at the point of failure.
        /// </summary>
        public void ConvertMappedDataRowColumn(DataColumn col, MappedDataRow mappedRow, MappedField mappedField)
        {
            try
            {
                if (col != null && mappedRow != null && mappedField != null)
                {
                    MqEventLog.LogInformation("Before convert,[" + mappedField.ExternalFieldName + "] value:" +
                                              mappedRow.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull());
                    // Groups are derived from the organizational unit and external ID, so they are
                    // resolved before the shared converter processes the unit column.
                    if (mappedField.FieldID == UserAccount.DtsFields.Organizational_Unit.ID)
                    {
                        ConvertRecordField_Groups(col, mappedRow, mappedField, _importRule);
                    }
                    _userDataConverter.ConvertMappedDataRowColumn(col, mappedRow, mappedField);
                    MqEventLog.LogInformation("After convert,[" + mappedField.ExternalFieldName + "] value:" +
                                              mappedRow.VNDataRow.DataRow[mappedField.ExternalFieldName].IfNull());
                }
            }
            catch (Exception e)
            {
            MqEventLog.LogError(e);
        }
    }

    /// <summary>
    /// Resolves groups through GoogleUser.GetVZGroups from the row's organizational unit and
    /// external ID, the rule and the main domain, and stores the result in the Groups field. An
    /// empty result leaves any existing Groups value untouched. Errors are only logged.
    /// </summary>
    private void ConvertRecordField_Groups(DataColumn col, MappedDataRow record, MappedField mappedField, ImportRule rule)
    {
        try
        {
            if (col != null && record != null)
            {
                GoogleUser gu = new GoogleUser();
                string mainDomain = GetMainDomain();
                string resolvedGroups = gu.GetVZGroups(record.Get(UserAccount.DtsFields.Organizational_Unit),
                    record.Get(UserAccount.DtsFields.ExternalID), rule, mainDomain, _directorySvc);

                if (resolvedGroups != "")
                {
                    record.Set(UserAccount.DtsFields.Groups, resolvedGroups);
                }
            }
        }
        catch (Exception e)
        {
            MqEventLog.LogError(e);
        }
    }
        /// <summary>
        /// Every read after the first returns the same list instance.
        /// </summary>
        public List<MappedField> RequiredMappedFields
        {
            get
            {
                if (_requiredMappedFields == null)
                {
                _requiredMappedFields = LoadRequiredMappedFields();
                }
                return _requiredMappedFields;
            
            }
        }

        public ImportRule ImportRule
        {
            get { return _importRule; }
            // Forwarded so the shared converter always works with the same rule as this class.
            set { _importRule = value; _userDataConverter.ImportRule = value; }
        }

        public bool ConvertPropertiesInLowerLevels
        {
            get { return false; }
        }
  /// <summary>
  /// Builds one MappedField, tied to the current rule's ID, for each column that
  /// ConvertSourceValueToDataRowColumn fills. Columns produced from nested properties use the user
  /// account field's own name as the external name. Direct User properties keep their API names,
  /// such as "Id", "PrimaryEmail" or "OrgUnitPath". Country, state, location, job title and
  /// organizational unit may create missing choice values.
  /// </summary>
  private List<MappedField> LoadRequiredMappedFields()
  {
      List<MappedField> requiredMappedFields = new List<MappedField>();
      MappedField rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = "Id";
      rf.FieldID = UserAccount.DtsFields.ExternalID.ID;
      requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.First_Name.Name;
      rf.FieldID = UserAccount.DtsFields.First_Name.ID;
      requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.Last_Name.Name;
      rf.FieldID = UserAccount.DtsFields.Last_Name.ID;
      requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.Country.Name;
      rf.FieldID = UserAccount.DtsFields.Country.ID;
      rf.CreateChoiceValIfMissing = true;
      requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.StateProv.Name;
      rf.FieldID = UserAccount.DtsFields.StateProv.ID;
      rf.CreateChoiceValIfMissing = true;
        requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.PostalCode.Name;
      rf.FieldID = UserAccount.DtsFields.PostalCode.ID;
        requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.City.Name;
      rf.FieldID = UserAccount.DtsFields.City.ID;
        requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.StreetAddress_1.Name;
      rf.FieldID = UserAccount.DtsFields.StreetAddress_1.ID;
        requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.EmployeeID.Name;
      rf.FieldID = UserAccount.DtsFields.EmployeeID.ID;
        requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.Phone_1.Name;
      rf.FieldID = UserAccount.DtsFields.Phone_1.ID;
      requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.Phone_2.Name;
      rf.FieldID = UserAccount.DtsFields.Phone_2.ID;
      requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.Phone_3.Name;
      rf.FieldID = UserAccount.DtsFields.Phone_3.ID;
      requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.Location.Name;
      rf.FieldID = UserAccount.DtsFields.Location.ID;
      rf.CreateChoiceValIfMissing = true;
      requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.Department.Name;
      rf.FieldID = UserAccount.DtsFields.Department.ID;
      // New departments are created only when the rule's AddNewUserDepts setting is exactly 1; any
      // other value blocks them.
      if (_importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.AddNewUserDepts) == 1)  
            rf.CreateChoiceValIfMissing = true;
      else
            rf.CreateChoiceValIfMissing = false;
      requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.JobTitle.Name;
      rf.FieldID = UserAccount.DtsFields.JobTitle.ID;
      rf.CreateChoiceValIfMissing = true;
      requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = UserAccount.DtsFields.Groups.Name;
      rf.FieldID = UserAccount.DtsFields.Groups.ID;
      requiredMappedFields.Add(rf);
      // PrimaryEmail feeds two fields: the first email and the user name.
      rf = new MappedField(_session, _importRule.ID); 
      rf.ExternalFieldName = "PrimaryEmail";
      rf.FieldID = UserAccount.DtsFields.Email_1.ID;
        requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID); 
      rf.ExternalFieldName = "PrimaryEmail";
      rf.FieldID = UserAccount.DtsFields.UserName.ID;
        requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = "LastLoginTime";
      rf.FieldID = UserAccount.DtsFields.LastLogonTime.ID;
        requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = "OrgUnitPath";
      rf.FieldID = UserAccount.DtsFields.Organizational_Unit.ID;
      rf.CreateChoiceValIfMissing = true;
        requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = "Notes";
      rf.FieldID = UserAccount.DtsFields.Comments.ID;
        requiredMappedFields.Add(rf);
      rf = new MappedField(_session, _importRule.ID);
      rf.ExternalFieldName = "ThumbnailPhotoUrl";
      rf.FieldID = UserAccount.DtsFields.DisplayPic.ID;
        requiredMappedFields.Add(rf);
      return requiredMappedFields;
  }
        /// <summary>
        /// Handles one User property per call and writes into convertedRow. It returns true for a
        /// handled property even when that property's collection was empty and nothing was written.
        /// A non-User source or a null Name throws inside the try; the catch logs the property, the
        /// source and the row state, then returns false.
        /// </summary>
        public bool ConvertSourceValueToDataRowColumn<T>(DataRow convertedRow, PropertyInfo property, T sourceObject)
        {
            bool retVal = false;
            try
            {
                User user = sourceObject as User;
                string propName = property.Name;
                switch (propName)
                {
                    case PROP_NAME:
                        // A null name part is written as null, because of the null-conditional
                        // Trim.
                        convertedRow[UserAccount.DtsFields.Last_Name.Name] = user.Name.FamilyName?.Trim();
                        convertedRow[UserAccount.DtsFields.First_Name.Name] = user.Name.GivenName?.Trim();
                        retVal = true; 
                        break;
                    case PROP_ADDRESSES:
                        if (user.Addresses != null && user.Addresses.Count > 0)
                        {
                            // The primary address is used, or the first entry if none is flagged.
                            // For addresses [home, work(primary)], the work address fills country,
                            // region, postal code, city and street.
                            var addr = user.Addresses.FirstOrDefault(a => a.Primary == true);
                            if(addr == null) addr = user.Addresses[0];
                            convertedRow[UserAccount.DtsFields.Country.Name] = addr.Country?.Trim();
                            convertedRow[UserAccount.DtsFields.StateProv.Name] = addr.Region?.Trim();
                            convertedRow[UserAccount.DtsFields.PostalCode.Name] = addr.PostalCode?.Trim();
                            convertedRow[UserAccount.DtsFields.City.Name] = addr.Locality?.Trim();
                            convertedRow[UserAccount.DtsFields.StreetAddress_1.Name] = addr.StreetAddress?.Trim();
                        }

                        retVal = true;
                        break;

                    case PROP_ORGANIZATIONS:
                            if (user.Organizations != null && user.Organizations.Count > 0 )
                            {
                                // Uses the same primary-or-first rule as addresses, filling
                                // department and job title.
                                var org = user.Organizations.FirstOrDefault(a => a.Primary == true);
                                if(org == null) org = user.Organizations[0];
                                convertedRow[UserAccount.DtsFields.Department.Name] = org.Department?.Trim();
                                convertedRow[UserAccount.DtsFields.JobTitle.Name] = org.Title?.Trim();

                            }

                            retVal = true;
                        break;
                    case PROP_EXT_IDS:

                        if (user.ExternalIds != null && user.ExternalIds.Count > 0)
                        {
                            // Every external ID of type "organization" with a non-blank value
                            // overwrites EmployeeID, so the last such entry wins.
                            foreach (UserExternalId id in user.ExternalIds)
                            { 
                                if(id.Type == "organization")
                                {
                                    string idVal = id.Value;
                                    if (!string.IsNullOrWhiteSpace(idVal))
                                    {
                                        convertedRow[UserAccount.DtsFields.EmployeeID.Name] = idVal.Trim();
                                    }
                                }
                            }
                        }
 
                        retVal = true;
                        break;

                    case PROP_PHONES:
                            // Phones are copied untrimmed, in list order, into the three phone
                            // columns. With two phones, Phone_3 is not written; entries past the
                            // third are ignored.
                            if (user.Phones != null && user.Phones.Count > 0)
                            {
                                convertedRow[UserAccount.DtsFields.Phone_1.Name] = user.Phones[0].Value;
                                if(user.Phones.Count > 1)
                                    convertedRow[UserAccount.DtsFields.Phone_2.Name] = user.Phones[1].Value;
                                if(user.Phones.Count > 2)
                                    convertedRow[UserAccount.DtsFields.Phone_3.Name] = user.Phones[2].Value;
                           }

                            retVal = true;
                        break;
                    case PROP_LOCATIONS:
                        ConvertGoogleUserLocations(user, convertedRow);
                        retVal = true;
                        break;
                    default:
                        break;

                }
                

              
            }
            catch (Exception es)
            {
                MqEventLog.LogError(es);
                string propReportName = " no property ";
                string sourceRecRep = " no source object ";
                string convertedRowRep = " no converted row ";
                if (property != null) propReportName = property.Name;
                if (sourceObject != null) sourceRecRep = sourceObject.ToString();
                if (convertedRow != null) convertedRowRep = ", convertedRow is not null";
                MqEventLog.LogError(es.ToString() + ", Property Name:" + propReportName + ", Source object type:" + sourceRecRep + convertedRowRep);
            }

            return retVal;


        }
        /// <summary>
        /// Accepts a user only when three checks pass: Archived is not true, GetVZGroups resolves a
        /// non-empty group string from OrgUnitPath and Id, and ShouldBeSynchronized agrees.
        /// Archived users return false without a log line. Any exception, including one from a
        /// non-User source, is logged and yields false.
        /// </summary>
        public bool ValidateAddDataRow<T>(T sourceObject)
        {
            bool validate = false;
            try
            {
                User gUser = sourceObject as User; 
                if (!gUser.Archived.IfNullBoolean())
                {
                    GoogleUser gu = new GoogleUser();
                    string mainDomain = GetMainDomain();
                    string resolvedGroups = gu.GetVZGroups(gUser.OrgUnitPath, gUser.Id, _importRule, mainDomain, _directorySvc);

                    if (!string.IsNullOrEmpty(resolvedGroups))
                    {
                        validate = true;
                    }


                    if (validate)
                    {
                        validate = ShouldBeSynchronized(gUser);
                    }
                    if (validate)
                        MqEventLog.LogInformation("The user: " + gUser.Id + ", Email: " + gUser.PrimaryEmail +
                                                  " will be synchronized with BRAVOVIO.");
                    else
                        MqEventLog.LogInformation("The user: " + gUser.Id + ", Email: " + gUser.PrimaryEmail +
                                                  " will NOT be synchronized with BRAVOVIO.");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return validate;
        }

        /// <summary>
        /// Lists the names of the groups a user belongs to within the main domain and logs them as
        /// one message. Returns null when the response has no groups or the request fails.
        /// </summary>
        private List<string> GetUserGroups(string userID)
        {
            List<string> retVal = null;
            string groupsToList = "Groups of user: " + userID;

            try
            {
                var req = _directorySvc.Groups.List();
                string mainDomain = GetMainDomain();
                req.Domain = mainDomain;
                req.UserKey = userID;
                var groups = req.Execute();
                var userGroups = groups.GroupsValue;
                if (userGroups != null)
                {
                    retVal = new List<string>();
                    foreach (var userGroup in userGroups)
                    {
                        retVal.Add(userGroup.Name);
                        groupsToList = groupsToList + "\n" + userGroup.Name;
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            MqEventLog.LogInformation(groupsToList);
                return retVal;
        }

        /// <summary>
        /// Returns the cached domain when there is one. Otherwise it lists the tenant's domains,
        /// takes the first domain name and replaces it with any later domain whose IsPrimary is
        /// true. For domains A (not primary) then B (primary), the result is B. The domain list is
        /// logged on each call. On failure the error is logged and whatever was cached, possibly
        /// null, is returned.
        /// </summary>
        private string GetMainDomain()
        {
            string domainsToList = "Domains of Google account: " + _importRule.TenantID;
            try
            {
                if (string.IsNullOrEmpty(_mainDomain))
                {
                    var req = _directorySvc.Domains.List(_importRule.TenantID);
                    var domains= req.Execute();
                    var domainsValue = domains.Domains;
                    if (domainsValue != null)
                    {
                        foreach (var googleDomain in domainsValue)
                        {
                            if (_mainDomain == null) _mainDomain = googleDomain.DomainName;
                            else
                            if (googleDomain.IsPrimary != null)
                            {
                                if (googleDomain.IsPrimary.Value)
                                {
                                    _mainDomain = googleDomain.DomainName;
                                }
                            }
                            domainsToList = domainsToList + "\n" + googleDomain.DomainName;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            MqEventLog.LogInformation(domainsToList);
            return _mainDomain;
        }

        /// <summary>
        /// Turns the user's first listed location into a location choice, but only when the rule
        /// maps the Location field. Progress notes accumulate in locToList and are logged once at
        /// the end, even after an exception.
        /// </summary>
        private void ConvertGoogleUserLocations(User gUser, DataRow convertedRow)
        {
            string locToList = "Resolving the location of user: " + gUser.PrimaryEmail;
            try
            {
                var locMappedField = _importRule.MappedFields.FirstOrDefault(f => f.FieldID == UserAccount.DtsFields.Location.ID);
                if (gUser.Locations != null && locMappedField != null)
                {
                    locToList = locToList + "\nRaw Locations list: " + gUser.Locations;
                    // Locations is converted to its string form and deserialized as a list of
                    // UserLocation. An empty result goes to the "No locations found" branch; a
                    // parse error goes to the catch.
                    string jsonLocationList = gUser.Locations.ToString();
                    var userLocationsList = MqUtilsNET.VNString.JSON_Deserialize<IList<UserLocation>>(jsonLocationList);
                    if (userLocationsList != null && userLocationsList.Count > 0)
                    {
                        locToList = locToList + "\nGetting the first location...";
                        var userLocation = userLocationsList[0];
                        locToList = locToList + "\nBuilding " + userLocation.BuildingId;
                        var locationField = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                        LocationBase locBase = new LocationBase();
                        locBase.Country = ResolveCountry();
                        locBase.City = userLocation.Area;
                        // An area equal to "desk", in any letter case, is treated as no city.
                        if (locBase.City != null)
                            if (locBase.City.ToLower() == "desk")
                                locBase.City = "";
                        locBase.Building_School = userLocation.BuildingId;
                        locBase.Floor = userLocation.FloorName;
                        locBase.Room = userLocation.FloorSection; 
                        locBase.RoomSubLocation = userLocation.DeskCode;
       
                        // Finds the closest stored location, creating one only when the Location
                        // mapping allows missing choice values. If nothing matches, the column is
                        // left unset.
                        var loc = _session.Locations.FindBestMatchFromExternalLocation(locBase,
                            locationField, locMappedField.CreateChoiceValIfMissing);
                        if (loc != null)
                        {
                            convertedRow[UserAccount.DtsFields.Location.Name] = loc.ResolveFullName();
                        }

                        else
                        {
                            locToList = locToList + "\nNo valid location could be matched.";
                        }
                    }
                    else
                    {
                        locToList = locToList + "\nNo locations found.";
                    }
                }
                else
                {
                    locToList = locToList + "\nNo locations found.";
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            MqEventLog.LogInformation(locToList);
        }

        /// <summary>
        /// Supplies the country for built locations. It is "USA" unless the rule's organization
        /// resolves a non-empty country name, which VNLocation.ParseShortName converts to short
        /// form. Errors keep the current value and are logged.
        /// </summary>
        private string ResolveCountry()
        {
            string locToList = "";
            string country = "USA";
            try
            {
                if (_importRule.Organization != null)
                {
                    string countryName = _importRule.Organization.ResolveCountry();
                    locToList = locToList + "The location name of the Google organization is [" + countryName + "]";
                    if (!string.IsNullOrEmpty(countryName))
                    {
                        country = VNLocation.ParseShortName(countryName, VNLocation.LevelEnum.Child);
                        locToList = locToList + "] ... converted to [" + country + "]";
                    }
                    
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            MqEventLog.LogInformation(locToList);
            return country;
        }
        /// <summary>
        /// Returns true when the users project's query with ID 49 is missing or has no conditions.
        /// Otherwise it returns true only if at least one record matches those conditions with
        /// ExternalID equal to the user's Id.
        /// </summary>
        private bool ShouldBeSynchronized(User user)
        {
            var validate = true;
            VNProject usersProject = _session.Projects.Get(VNProject.ProjTemplate.Users);
            var employeeQuery = usersProject.Queries.Get(49); 
            if (employeeQuery != null && employeeQuery.ConditionExpressions.Count > 0)
            {
                var count = usersProject.Records.GetCountInQueryAndID(employeeQuery.ConditionExpressions,
                    UserAccount.DtsFields.ExternalID, user.Id);
                if (count > 0)
                {
                    validate = true;
                    MqEventLog.LogInformation("The item: " + user.Id +
                                              " is in the query to import => continue checking if it will be imported into BRAVOVIO.");
                }
                else
                {
                    MqEventLog.LogInformation("The item: " + user.Id +
                                              " is not in the query to import =>it will NOT be synchronized in BRAVOVIO.");
                    validate = false;
                }
            } 

        return validate;
        }

    }
}
