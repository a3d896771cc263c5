/*
 * Rewrites PowerSchool import rows in place, then passes every column of each row to a shared
 * UserDataConverter. ConvertAll reads the rule's default category to choose an external-ID prefix.
 * For each row it prefixes the PowerSchool ID, replaces the location with the school's full path
 * and replaces the homeroom teacher's last name with a teacher account name from LookupTeacher. It
 * also reduces the category column to a teacher or staff-member code. Any exception stops
 * processing of all remaining rows and is only logged.
 */
using System;
using System.Data;
using System.Linq;
using MqCenCore;
using MqUtilsNET;

namespace RecordImporter
{
    class PowerSchoolDataConverter
    {
        private enum PSStaffType
        {
            NotAssigned,
            Teacher,
            Staff,
            LunchStaff,
            Substitute
        };

        public void ConvertAll(DataTable records, MqCensusSessionCore session, ImportRule rule, VNLocation schoolLocation)
        {
            try
            {
                UserAccount.CategoryEnum category;
                string userPrefix = "";
                // One converter is made per call and reused for every row; its ImportRule must be
                // set before any column is converted.
                var dataConverter = new UserDataConverter(session, null);
                dataConverter.ImportRule = rule;

                if (rule != null)
                {
                    var categoryDefaultValueField = rule.DefaultValues.Find(x => x.FieldID == UserAccount.DtsFields.Category.ID);
                    if (categoryDefaultValueField != null)
                    {
                        // The default value is parsed as an integer, so non-numeric text throws
                        // here and the catch below logs it before any row is touched.
                        category = (UserAccount.CategoryEnum)int.Parse(categoryDefaultValueField.DefaultValue);
                        // Only Student gives "s" and Teacher gives "t"; any other category leaves
                        // the prefix empty, which turns off ID prefixing below.
                        if (category == UserAccount.CategoryEnum.Student)
                        {
                            userPrefix = "s";
                        } else if (category == UserAccount.CategoryEnum.Teacher)
                        {
                            userPrefix = "t";
                        }
                    }
                }

                if (records != null)
                {
                    MappedField ps_id_field = null;
                    if (userPrefix != "")
                    {
                        // If several mapped fields target the PowerSchool ID, only the first one
                        // is rewritten.
                        ps_id_field = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.ExternalID_PowerSchool.ID).FirstOrDefault();
                    }

                    foreach (DataRow row in records.Rows)
                    {
                        if (ps_id_field != null)
                        {
                            // For example, "1234" under a Student default becomes "s1234"; empty
                            // cells stay empty instead of becoming a bare prefix.
                            var value = MqCenUtils.IfNull(row[ps_id_field.ExternalFieldName]);
                            if (value != "")
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, external ID value = " + value);
                                row[ps_id_field.ExternalFieldName] = userPrefix + value;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll After convert, external ID value = " + userPrefix + value);
                            }
                        }

                        if (schoolLocation != null)
                        {
                            // Whatever location the row held is overwritten, so every row in the
                            // table gets the same school path.
                            var schoolField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Location.ID).FirstOrDefault();
                            if (schoolField != null)
                            {
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, loc value = " + MqCenUtils.IfNull(row[schoolField.ExternalFieldName]));
                                var locPath = schoolLocation.ResolveFullName();
                                row[schoolField.ExternalFieldName] = locPath;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, loc value = " + MqCenUtils.IfNull(row[schoolField.ExternalFieldName]));
                            }

                            var teacherField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Homeroom_Teacher.ID).FirstOrDefault();
                            if (teacherField != null)
                            {
                                var teacherLastName = MqCenUtils.IfNull(row[teacherField.ExternalFieldName]);
                                if (teacherLastName != "")
                                {
                                    var teacherAcctID = "";
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, teacher value = " + teacherLastName);
                                    if (schoolLocation != null)
                                    {
                                        teacherAcctID = LookupTeacher(teacherLastName, session, schoolLocation.ID);
                                    }
                                    // When no teacher matches, the cell becomes an empty string
                                    // rather than keeping the last name.
                                    row[teacherField.ExternalFieldName] = teacherAcctID;
                                    MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, teacher value = " + MqCenUtils.IfNull(row[teacherField.ExternalFieldName]));
                                }
                            }
                        }

                        var staffTypeField = rule.MappedFields.Where(f => f.FieldID == UserAccount.DtsFields.Category.ID).FirstOrDefault();
                        // The category column may be absent from a row's table, so it is checked
                        // before reading to avoid a lookup on a missing column.
                        if (staffTypeField != null && CyneZo.VNDataRow.ColumnExists(row, staffTypeField.ExternalFieldName))
                        {
                            var staffType = CyneZo.VNDataRow.Get(row, staffTypeField.ExternalFieldName);
                            if (staffType != "")
                            {
                                // Any non-empty staff type other than "1" (teacher) is a staff
                                // member. For example "3" (lunch staff) gives the Staff Member
                                // value.
                                var entLevel = (int)UserAccount.CategoryEnum.StaffMember;
                                var staffTypeCategory = entLevel.ToString();
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll Before convert, staff type value = " + staffType);
                                switch (staffType)
                                {
                                    case "1":
                                        entLevel = (int)UserAccount.CategoryEnum.Teacher;
                                        staffTypeCategory = entLevel.ToString();
                                        break;
                                }
                                // The cell now holds the enum's integer as text, replacing the
                                // PowerSchool code before the generic conversion reads it.
                                row[staffTypeField.ExternalFieldName] = staffTypeCategory;
                                MqEventLog.LogInformation("PowerSchoolDataConverter.ConvertAll, After convert, staff type value = " + MqCenUtils.IfNull(row[staffTypeField.ExternalFieldName]));
                            }
                        }

                        // Built after all the edits above, so the converter sees the rewritten
                        // values rather than the raw PowerSchool ones.
                        var mappedDataRow = new MappedDataRow(rule.MappedFields, row);
                        foreach (DataColumn col in records.Columns) {
                            // Field names are matched to column captions without regard to case; a
                            // column no field maps to passes a null field on to the converter.
                            MappedField mappedField = rule.MappedFields.FirstOrDefault(f => f.ExternalFieldName.ToLower() == col.Caption.ToLower());
                            dataConverter.ConvertMappedDataRowColumn(col, mappedDataRow, mappedField);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // The try spans the whole loop, so a failure in one row leaves that row and all
                // later rows unconverted.
                MqEventLog.LogError(e);

            }
        }

        /// <summary>
        /// Finds the first account whose last name matches exactly, whose category is Teacher and
        /// whose location ID matches; returns its Name, or "" when the name is empty or nothing
        /// matches.
        /// </summary>
        private string LookupTeacher(string teacherLastName, MqCensusSessionCore session, int schoolLocation)  {
            string retVal = "";
            if (teacherLastName != "")
            {
                var account = session.UserAccounts.FindFirst(UserAccount.DtsFields.Last_Name.Name, teacherLastName, UserAccount.DtsFields.Category.Name, (int)UserAccount.CategoryEnum.Teacher, UserAccount.DtsFields.Location.Name, schoolLocation);
                if (account != null)
                {
                    retVal = account.Name;
                }
            }
            return retVal;
        }
    }
}
