// Stand-in for the data classes of Google.Apis.Admin.Directory.directory_v1 (not served on
// NuGet): the members the code reads, under the names of the Admin SDK's JSON.
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    /// <summary>An organizational unit of the Workspace account.</summary>
    public class OrgUnit
    {
        [JsonProperty("orgUnitPath")]
        public string OrgUnitPath { get; set; }
    }
}
