/*
 * Pulls schools, staff and students from a OneRoster v1.1 REST service into the user database.
 * Import pages through schools 100 at a time and makes sure each school exists as a location. For
 * each school it pages through the teachers and then the students. Each page becomes a DataTable,
 * is rewritten by OneRosterDataConverter, and is passed to UserImportRule.Import with the Teachers
 * or Students built-in group. A multi-choice setting decides which of the two categories are
 * fetched. Every request uses a new HttpClient that carries the bearer token given to the
 * constructor. InitializeImport runs before the school loop and FinalizeImport after it, and the
 * counts across schools build up in the two total fields.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using MqCenCore;
using MqUtilsNET;
using CyneZo;

using RecordImporter.Entities.OneRoster;

using Newtonsoft.Json;

#endregion

namespace RecordImporter
{
    public class OneRosterImporter
    {
        private MqCensusSessionCore _session;
        private UserImportRule _importRule;
        /// <summary>
        /// Sent as the bearer token on every request; it can be "" when token retrieval failed.
        /// </summary>
        private string _authToken = "";
        /// <summary>
        /// Added to after each school completes and logged at the end of Import. They are never
        /// reset, so a second Import call on the same instance keeps adding to them.
        /// </summary>
        private int _totalStudents = 0, _totalStaff = 0;

        public OneRosterImporter(UserImportRule importRule, MqCensusSessionCore session, String authToken)
        {
            _session = session;
            _importRule = importRule;
            _authToken = authToken;
        }

        /// <summary>Imports users from OneRoster</summary>
        public async Task Import()
        {
            try
            {
                MqEventLog.LogInformation("Getting schools, students and staff");
                HttpClient client = GetHttpClient();

                string strQuery = "";
                // Paired with FinalizeImport after the loop. An exception anywhere in between goes
                // straight to the catch, so FinalizeImport is skipped.
                _importRule.ImpRuleDefinition.InitializeImport(false);

                //iterate through schools, import staff then students for each

                int intCurrentOffset = 0;
                // Any non-success status throws, which ends the whole import through the catch
                // rather than just stopping the paging.
                bool boolMoreRecords = true;

                // Paging stops at the first page that is null or has no schools.
                while (boolMoreRecords)
                {
                    // The offset advances by 100 per page. With 230 schools, pages at offsets 0,
                    // 100 and 200 return data, and the request at 300 returns none, which ends the
                    // loop.
                    strQuery = "ims/oneroster/v1p1/schools?limit=100&offset=" + intCurrentOffset;

                    MqEventLog.LogInformation("strQuery=" + strQuery);


                    var result = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (result.IsSuccessStatusCode)
                    {
                        string schoolsString = await result.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("schoolsString=" + schoolsString);
                        // The full response body is logged before it is deserialised.
                        OneRosterSchoolContainer schoolContainer = JsonConvert.DeserializeObject<OneRosterSchoolContainer>(schoolsString);

                        if (schoolContainer == null)
                        {
                            boolMoreRecords = false;
                        }
                        else
                        {
                            if (schoolContainer.orgs.school == null || schoolContainer.orgs.school.Count == 0)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + schoolContainer.orgs.school.Count + "schools");
                                foreach (var school in schoolContainer.orgs.school)
                                {
                                    // May be null when the school could not be found or created.
                                    // ImportStudents then skips the location and teacher rewrite
                                    // for that school's rows.
                                    VNLocation schoolLocation = this.AddLocation(school);

                                    // Staff and students are awaited one after the other, and each
                                    // call first resets the shared _importRule. The shared rule
                                    // therefore only ever holds one list at a time.
                                    if (this.ShouldImport(UserAccount.CategoryEnum.Teacher))
                                    {
                                        await ImportStaff(school, _importRule.ImpRuleDefinition, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing staff from " + school.name + " because the setting for what to import says not to");
                                    }

                                    if (this.ShouldImport(UserAccount.CategoryEnum.Student))
                                    {
                                        await ImportStudents(school, _importRule.ImpRuleDefinition, schoolLocation);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Not importing students from " + school.name + " because the setting for what to import says not to");
                                    }

                                }
                            }
                        }
                    }
                    else
                    {
                        // The status code text becomes the exception message, which the catch
                        // below logs, ending the import.
                        throw new Exception(result.StatusCode.ToString());
                    }

                    intCurrentOffset += 100;
                }

                _importRule.ImpRuleDefinition.FinalizeImport(1);
                MqEventLog.LogInformation("Total students found=" + _totalStudents + " and staff=" + _totalStaff);

            }
            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Looks the school up by name through FindMatchOrCreateInLevel. If that returns null and
        /// the school has metadata, it adds a country, a city under the country and a school under
        /// the city, then reloads the new school by its ID. A new country and city are added each
        /// time this happens, without looking for existing ones. Returns null when nothing is found
        /// and there is no metadata, when the final add returns an ID of zero or less, or on any
        /// exception.
        /// </summary>
        private VNLocation AddLocation(OneRosterSchoolDetail school)
        {   //make sure the organization/school exists and return the location
            VNLocation location = null;
            try
            {
                Field usersField = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Location);
                MqEventLog.LogInformation("looking for location " + school.name);
                VNLocation value = _session.Locations.FindMatchOrCreateInLevel(school.name, null, usersField, false);


                if (value == null)
                {
                    MqEventLog.LogInformation("location not found, so create one");
                    //if school location metadata is available, else don't do this.
                    if (school.metadata != null)
                    {
                        var country = OneRosterImporter.DefaultCountry();

                        VNLocation country_location = new VNLocation(_session, 0);
                        country_location.ShortName = country.ToString();
                        country_location.Level = VNLocation.LevelEnum.Country;
                        country_location.Status = Role.Status.Enabled;
                        // The returned country ID becomes the city's parent, and the city ID
                        // becomes the school's parent, which chains the three levels.
                        country_location.SetParentID(0);

                        int countryID = country_location.Add();

                        //now get city
                        var city = school.metadata.city;

                        VNLocation city_location = new VNLocation(_session, 0);
                        city_location.ShortName = city;
                        city_location.Level = VNLocation.LevelEnum.City;
                        city_location.Country = country;
                        city_location.Status = Role.Status.Enabled;
                        city_location.SetParentID(countryID);

                        int cityID = city_location.Add();

                        VNLocation new_location = new VNLocation(_session, 0);
                        new_location.ShortName = school.name;
                        new_location.Level = VNLocation.LevelEnum.School;
                        new_location.Country = country;
                        new_location.City = city;
                        new_location.Status = Role.Status.Enabled;
                        new_location.SetParentID(cityID);

                        int locationID = new_location.Add();
                        // Only a positive ID is treated as a successful add.
                        if (locationID > 0)
                            location = _session.Locations.Get(locationID);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Found location " + value.ID);
                    location = value;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return location;
        }

        /// <summary>
        /// Reads the multi-choice setting TypesToImport_OneRoster. Student needs the value
        /// "Students", and Teacher or StaffMember needs "Staff". Any other category, a missing
        /// setting or an exception yields false.
        /// </summary>
        private bool ShouldImport(UserAccount.CategoryEnum type)
        {
            bool boolShouldImport = false;
            try
            {
                var settingValue = _session.Settings.GetRecord(ConfigurationItem.RecordIDs.Axiom_Settings).GetFieldValueMC(ConfigurationItem.DtsFields.TypesToImport_OneRoster);
                if (settingValue != null)
                {
                    if (type == UserAccount.CategoryEnum.Student)
                    {
                        if (settingValue.Values.Contains("Students"))
                        {
                            boolShouldImport = true;
                        }
                    }
                    else if (type == UserAccount.CategoryEnum.Teacher || type == UserAccount.CategoryEnum.StaffMember)
                    {
                        if (settingValue.Values.Contains("Staff"))
                        {
                            boolShouldImport = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return boolShouldImport;
        }

        /// <summary>
        /// Fixed country name used as both the ShortName and the Country of locations this importer
        /// creates.
        /// </summary>
        public static string DefaultCountry()
        {
            return "USA";
        }

        /// <summary>
        /// Pages /schools/{sourceId}/students 100 at a time. Each non-empty page gets the Student
        /// category default, is rewritten with the school location and is imported into the
        /// Students group. Any exception, including a non-success status, is logged and abandons
        /// the remaining pages of this school.
        /// </summary>
        private async Task ImportStudents(OneRosterSchoolDetail school, ImportRule importRule, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("Getting Students");
                // make sure we start at the first ID and have an empty list.
                _importRule.Reset();
                //create http client
                HttpClient client = GetHttpClient();
                int studentCount = 0;
                int intCurrentOffset = 0;
                bool boolMoreRecords = true;

                //get the students for the school:

                MqEventLog.LogInformation("Getting Students for " + school.name);

                while (boolMoreRecords)
                {
                    string strQuery = "ims/oneroster/v1p1/schools/" + school.sourceId + "/students?limit=100&offset=" + intCurrentOffset;

                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    var result = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (result.IsSuccessStatusCode)
                    {
                        string studentString = await result.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("studentString=" + studentString);
                        OneRosterStudentContainer studentContainer = JsonConvert.DeserializeObject<OneRosterStudentContainer>(studentString);

                        if (studentContainer == null)
                        {
                            boolMoreRecords = false;
                        }
                        else
                        {
                            List<OneRosterStudentDetail> students = studentContainer.users.student;
                            if (students == null || students.Count == 0)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + students.Count + "students");
                                // Holds only the current page's count. With pages of 100 and 37,
                                // it ends at 37.
                                _importRule.ImpRuleDefinition.TotalProcessed = students.Count;
                                ImportToDataTableConverter converter = new ImportToDataTableConverter(null);
                                converter.ConvertPropertiesInLowerLevels = true;
                                DataTable importStudentData = converter.Convert<OneRosterStudentDetail>(students, _importRule.ImpRuleDefinition);
                                // Added on every page after the DataTable is built but before
                                // ConvertAll and Import. Staff pages set StaffMember on the same
                                // definition, so each list sets its own category before importing.
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.Student).ToString());
                                OneRosterDataConverter dataConverter = new OneRosterDataConverter();
                                dataConverter.ConvertAll(importStudentData, _session, _importRule.ImpRuleDefinition, schoolLocation);

                                //do the actual importing of the students to the user database
                                _importRule.Import(importStudentData, new string[] { UserGroup.BuiltinGroups.Students.Name });
                                studentCount += students.Count;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(result.StatusCode.ToString());
                    }

                    intCurrentOffset += 100;
                }

                // Runs once per school, after all its student pages succeed. An exception skips
                // it, along with the total update below.
                importRule.SetLastRunData(1);
                _totalStudents += studentCount;
                MqEventLog.LogInformation("Found " + studentCount + " students at " + school.name);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Follows the same paging pattern as ImportStudents, but on /teachers, with the
        /// StaffMember category and the Teachers group. The location passed to ConvertAll is always
        /// null, so staff rows keep their location and teacher columns unchanged. A null school is
        /// requested with ID "0" and logged as district office.
        /// </summary>
        private async Task ImportStaff(OneRosterSchoolDetail school, ImportRule importRule, VNLocation schoolLocation)
        {
            try
            {
                MqEventLog.LogInformation("Getting Staff");

                // make sure we start at the first ID and have an empty list.
                _importRule.Reset();
                //create http client
                HttpClient client = GetHttpClient();
                int staffCount = 0;
                int intCurrentOffset = 0;
                bool boolMoreRecords = true;

                //get the staff for the school.
                string schoolID = "0";
                string schoolName = "district office";

                if (school != null)
                {
                    schoolID = school.sourceId;
                    schoolName = school.name;
                }


                MqEventLog.LogInformation("Getting Staff for " + schoolName);

                while (boolMoreRecords)
                {
                    // For example, a school with sourceId 7 and offset 200 gives
                    // schools/7/teachers?limit=100&offset=200.
                    string strQuery = "ims/oneroster/v1p1/schools/" + schoolID + "/teachers?limit=100&offset=" + intCurrentOffset;

                    MqEventLog.LogInformation("strQuery=" + strQuery);

                    var result = await client.GetAsync(strQuery).ConfigureAwait(false);
                    if (result.IsSuccessStatusCode)
                    {
                        string staffString = await result.Content.ReadAsStringAsync();
                        MqEventLog.LogInformation("staffString=" + staffString);
                        OneRosterStaffContainer staffContainer = JsonConvert.DeserializeObject<OneRosterStaffContainer>(staffString);

                        if (staffContainer == null)
                        {
                            boolMoreRecords = false;
                        }
                        else
                        {
                            List<OneRosterStaffDetail> staffs = staffContainer.users.staff;
                            if (staffs == null || staffs.Count == 0)
                            {
                                boolMoreRecords = false;
                            }
                            else
                            {
                                MqEventLog.LogInformation("Got" + staffs.Count + "staffs");
                                _importRule.ImpRuleDefinition.TotalProcessed = staffs.Count;
                                ImportToDataTableConverter converter = new ImportToDataTableConverter(null);
                                converter.ConvertPropertiesInLowerLevels = true;
                                DataTable importStaffData = converter.Convert<OneRosterStaffDetail>(staffs, _importRule.ImpRuleDefinition);
                                _importRule.ImpRuleDefinition.AddDefaultValue(UserAccount.DtsFields.Category, ((int)UserAccount.CategoryEnum.StaffMember).ToString());
                                OneRosterDataConverter dataConverter = new OneRosterDataConverter();
                                dataConverter.ConvertAll(importStaffData, _session, _importRule.ImpRuleDefinition, null);

                                //do the actual importing of the staffs to the user database
                                _importRule.Import(importStaffData, new string[] { UserGroup.BuiltinGroups.Teachers.Name });
                                staffCount += staffs.Count;
                            }
                        }
                    }
                    else
                    {
                        throw new Exception(result.StatusCode.ToString());
                    }

                    intCurrentOffset += 100;
                }

                // Stamps the definition after each school's staff pages succeed, in the same way
                // as the student import.
                importRule.SetLastRunData(1);
                _totalStaff += staffCount;
                MqEventLog.LogInformation("Found " + staffCount + " staff at " + schoolName);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Creates a new client on each call, based on ServiceURL itself rather than the token
        /// path. It accepts JSON and sends "Bearer " plus the token without validation, so an empty
        /// token still produces the header. The relative query paths resolve against ServiceURL,
        /// and when the base has no trailing slash its last path segment is replaced.
        /// </summary>
        private HttpClient GetHttpClient()
        {
            var client = new HttpClient { BaseAddress = new Uri(_importRule.ImpRuleDefinition.ServiceURL) };

            client.DefaultRequestHeaders.Accept.Clear();

            client.DefaultRequestHeaders.Accept.Add(new
            MediaTypeWithQualityHeaderValue("application/json"));

            client.DefaultRequestHeaders.TryAddWithoutValidation(
                        "Authorization", string.Format(
            "Bearer {0}", _authToken));

            return client;
        }
    }
}
