// OneRoster v1.1 JSON as the importer reads it (schools in orgs.school, users in users.student / users.staff);
// the user classes are flattened into import columns (sourcedId, givenName, email, ...).
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RecordImporter.Entities.OneRoster
{
    /// <summary>
    /// Each container mirrors the JSON nesting, so schools sit at orgs.school; a key absent from
    /// the JSON leaves its property null.
    /// </summary>
    public class OneRosterSchoolContainer { public OneRosterSchools orgs { get; set; } }
    public class OneRosterSchools { public List<OneRosterSchoolDetail> school { get; set; } }
    public class OneRosterSchoolDetail
    {
        /// <summary>
        /// The JSON key sourcedId is read into sourceId here, while OneRosterUserDetail keeps the
        /// name sourcedId, so schools and users expose the id under different names.
        /// </summary>
        [JsonProperty("sourcedId")] public string sourceId { get; set; }
        public string name { get; set; }
        public OneRosterMetadata metadata { get; set; }
    }
    public class OneRosterMetadata { public string city { get; set; } }

    public class OneRosterStudentContainer { public OneRosterStudents users { get; set; } }
    public class OneRosterStudents { public List<OneRosterStudentDetail> student { get; set; } }
    public class OneRosterStaffContainer { public OneRosterStaffs users { get; set; } }
    public class OneRosterStaffs { public List<OneRosterStaffDetail> staff { get; set; } }

    /// <summary>
    /// Students and staff share these fields through two empty subclasses, so each list
    /// deserializes into its own type with identical columns.
    /// </summary>
    public class OneRosterUserDetail
    {
        public string sourcedId { get; set; }
        public string username { get; set; }
        public string givenName { get; set; }
        public string familyName { get; set; }
        public string email { get; set; }
        public string role { get; set; }
    }
    public class OneRosterStudentDetail : OneRosterUserDetail { }
    public class OneRosterStaffDetail : OneRosterUserDetail { }
}
