// PowerSchool ws/v1 JSON as the importer reads it (lists one level down: schools.school, students.student,
// staffs.staff); student and staff are flattened into import columns (id, name.first_name, ...).
using System.Collections.Generic;

namespace RecordImporter.Entities.PowerSchool
{
    /// <summary>
    /// The district response carries only name and uuid; unlike the list responses, it has no inner
    /// list.
    /// </summary>
    public class PowerSchoolDistrictContainer { public PowerSchoolDistrictDetail district { get; set; } }
    public class PowerSchoolDistrictDetail
    {
        public string name { get; set; }
        public string uuid { get; set; }
    }

    public class PowerSchoolSchoolContainer { public PowerSchoolSchools schools { get; set; } }
    /// <summary>
    /// The list sits one level below the container, at schools.school, the same pattern that
    /// students.student and staffs.staff follow.
    /// </summary>
    public class PowerSchoolSchools { public List<PowerSchoolSchoolDetail> school { get; set; } }
    public class PowerSchoolSchoolDetail
    {
        public string id { get; set; }
        public string name { get; set; }
        public PowerSchoolAddresses addresses { get; set; }
    }
    /// <summary>
    /// A school's city is read as addresses.physical.city; any of the three levels can be null when
    /// the response lacks it.
    /// </summary>
    public class PowerSchoolAddresses { public PowerSchoolAddress physical { get; set; } }
    public class PowerSchoolAddress { public string city { get; set; } }

    public class PowerSchoolStudentContainer { public PowerSchoolStudents students { get; set; } }
    public class PowerSchoolStudents { public List<PowerSchoolStudentDetail> student { get; set; } }
    /// <summary>
    /// A student's school comes from school_enrollment.school_id and the email from
    /// contact_info.email, with the name split into first_name and last_name.
    /// </summary>
    public class PowerSchoolStudentDetail
    {
        public string id { get; set; }
        public string local_id { get; set; }
        public string student_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolContactInfo contact_info { get; set; }
        public PowerSchoolEnrollment school_enrollment { get; set; }
    }
    public class PowerSchoolName
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
    }
    public class PowerSchoolContactInfo { public string email { get; set; } }
    public class PowerSchoolEnrollment { public string school_id { get; set; } }

    public class PowerSchoolStaffContainer { public PowerSchoolStaffs staffs { get; set; } }
    public class PowerSchoolStaffs { public List<PowerSchoolStaffDetail> staff { get; set; } }
    /// <summary>
    /// Staff differ from students in three ways: two usernames (admin and teacher) instead of one,
    /// an email under emails.work_email, and a school affiliation that carries a type.
    /// </summary>
    public class PowerSchoolStaffDetail
    {
        public string id { get; set; }
        public string local_id { get; set; }
        public string admin_username { get; set; }
        public string teacher_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolEmails emails { get; set; }
        public PowerSchoolAffiliations school_affiliations { get; set; }
    }
    public class PowerSchoolEmails { public string work_email { get; set; } }
    /// <summary>
    /// school_affiliation is a single object, not a list, so at most one school and type is held
    /// per staff member.
    /// </summary>
    public class PowerSchoolAffiliations { public PowerSchoolAffiliation school_affiliation { get; set; } }
    public class PowerSchoolAffiliation
    {
        public string school_id { get; set; }
        public string type { get; set; }
    }

    // One student with ?extensions=: the table extension named in the response and its fields.
    public class PowerSchoolStudentExt { public PowerSchoolExtStudent student { get; set; } }
    /// <summary>
    /// With no JsonProperty attributes, each property matches its JSON key by name, underscores
    /// included. The path is student._extension_data._table_extension._field.
    /// </summary>
    public class PowerSchoolExtStudent { public PowerSchoolExtensionData _extension_data { get; set; } }
    public class PowerSchoolExtensionData { public PowerSchoolTableExtension _table_extension { get; set; } }
    public class PowerSchoolTableExtension
    {
        public string name { get; set; }
        /// <summary>
        /// Each extension field is a name/value pair of strings, kept in the order the response
        /// lists them.
        /// </summary>
        public List<PowerSchoolExtensionField> _field { get; set; }
    }
    public class PowerSchoolExtensionField
    {
        public string name { get; set; }
        public string value { get; set; }
    }
}
