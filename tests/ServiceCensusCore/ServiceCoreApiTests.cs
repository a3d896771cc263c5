/*
 * Calls the record API routes of the running app and checks the results either in the JSON answer
 * or directly in the Resources database's tblDts rows. xUnit creates a new class instance for each
 * test and disposes it afterwards, so the reset in Dispose runs after every test, and each test
 * relies on the data having been reset before it. Post sends JSON and Get reads any body; neither
 * checks the status. Errors and Row flatten answers and rows into strings so they can be compared
 * exactly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using CyneZo;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Census.Tests.ServiceCensusCoreTests
{
    /// <summary>
    /// The record API (vzc/{project}/{action}/{id} and Resources/...) of the app as
    /// scripts/start-connect.sh serves it, acting as ann, on the sample's Resources project (the
    /// Resource Monitor: devices CB-01 in stock, CB-02 ann's, LP-03 lost; types 7200 Chromebook,
    /// 7201 Headset, 7207 Container). Each test sets the sample installation up again.
    /// </summary>
    public class ServiceCoreApiTests : IDisposable
    {
        /// <summary>
        /// Three levels above the test assembly's folder. This is the working directory for the
        /// setup script.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(ServiceCoreApiTests).Assembly.Location), "../../.."));
        private static readonly HttpClient App = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:8080/connect/") };
        /// <summary>
        /// Each test instance opens its own store.
        /// </summary>
        private readonly VNDataStore _resources = CyneZoTests.TestDb.Open("CensusResources", VNDataStore.DataStoreType.cenDat);

        public void Dispose()
        {
            // Waits for the script to exit, so the next test does not start on half-reset data.
            // The exit code is not checked.
            using (Process setup = Process.Start(new ProcessStartInfo("bash", "scripts/db.sh setup") { WorkingDirectory = Root, UseShellExecute = false }))
            {
                setup.WaitForExit();
            }
        }

        private static string Post(string url, string json)
        {
            return App.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        }

        private static string Get(string url)
        {
            return App.GetAsync(url).Result.Content.ReadAsStringAsync().Result;
        }

        /// <summary>The messages of an answer's error codes.</summary>
        private static string Errors(string answer)
        {
            // The messages are joined with commas in answer order. An answer without ErrorCodes
            // throws.
            return string.Join(",", JObject.Parse(answer)["ErrorCodes"].Select(e => (string)e["ErrorMessage"]));
        }

        private string Row(int id, string columns)
        {
            // The row's values are joined with "|", and a DBNull becomes an empty string, which is
            // how an unset date compares equal to "". For example, row 10 with
            // "[nAssetType],[nAllocatedTo]" gives "7200|4". If no row matches, this throws.
            return string.Join("|", _resources.ExecuteQuery("SELECT " + columns + " FROM [tblDts] WHERE [nID]=" + id).Tables[0].Rows[0].ItemArray);
        }

        [Fact]
        public void RecordsAreFoundByIdKeyOrInputListedAndGivenAsTheirViewsXml()
        {
            // The same record API finds records by name here, by tag on the next line, and by a
            // match key in a JSON body on the line after.
            Assert.Equal("CB-01", (string)JObject.Parse(Get("vzc/Resources/Get/Chromebook%201"))["tSerialNumber"]);
            Assert.Equal("Chromebook 2", (string)JObject.Parse(Get("vzc/Resources/FindFirstUserInput/0?matchKey=T-02"))["tName"]);
            Assert.Equal("Dell", (string)JObject.Parse(Post("vzc/Resources/GetFromRequest/0", "{\"MatchKey\":\"Laptop 3\"}"))["tManufacturer"]);
            // A key that matches nothing gives the plain text "Invalid request".
            Assert.Equal("Invalid request", Get("vzc/Resources/FindFirstUserInput/0?matchKey=NOPE"));
            // GetID searches only the listed field IDs, 2 and 8, and returns the record ID 2 in
            // Data.
            Assert.Equal(2, (int)JObject.Parse(Post("vzc/Resources/GetID/0", "{\"MatchKey\":\"CB-02\",\"SearchInFields\":[2,8]}"))["Data"]);
            // GetData renders the found record through view 4's XML template.
            Assert.Equal("<resource id=\"1\"><name>Chromebook 1</name><serial>CB-01</serial></resource>",
                (string)JObject.Parse(Post("vzc/Resources/GetData/0", "{\"ProjID\":18,\"ViewID\":4,\"Srch\":\"CB-01\",\"SrchFlds\":[2]}"))["xml"]);

            // The list of a saved query in a layout, sorted by serial number, with a bearer token only.
            ServiceCensusCoreHttpTests.AssertSentToSignIn(App.GetAsync("vzc/Resources/GetList/0?QueryID=1&LayoutID=1").Result);
            string token = (string)JObject.Parse(App.PostAsync("token", new StringContent("grant_type=client_credentials&client_id=admin&client_secret=admin", Encoding.UTF8, "application/x-www-form-urlencoded")).Result.Content.ReadAsStringAsync().Result)["access_token"];
            var list = new HttpRequestMessage(HttpMethod.Get, "vzc/Resources/GetList/0?QueryID=1&LayoutID=1&SortID=2");
            list.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // SortID=2 orders the list by serial number, and the keys are the layout's captions.
            Assert.Equal("[{\"Name\":\"Chromebook 1\",\"Serial Number\":\"CB-01\"},{\"Name\":\"Chromebook 2\",\"Serial Number\":\"CB-02\"},{\"Name\":\"Laptop 3\",\"Serial Number\":\"LP-03\"}]",
                App.SendAsync(list).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void TheResourcesRoutesAuditTheDevicesAtALocationAndGiveAnAgentItsSettings()
        {
            // Records 2 and 3 are at the location. The two Row checks below show that their audit
            // date is stamped and record 1's stays empty.
            Assert.Equal("[2,3]", JObject.Parse(Post("Resources/FindRecordsByLocation", "{\"ProjectName\":\"Resources\",\"Location\":\"South School\"}"))["Data"]["IdCollection"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("", Row(1, "[dLastAudit]"));
            Assert.NotEqual("", Row(2, "[dLastAudit]"));
            Assert.Equal("Location is required", Errors(Post("Resources/FindRecordsByLocation", "{\"ProjectName\":\"Resources\"}")));
            // Each requested field is filled with the record's value and returned as "ID=value"
            // pairs joined by semicolons: field 2 of record 1 is CB-01 and field 24 is 1.
            JObject settings = JObject.Parse(Post("Resources/GetConfigurationSettings", "{\"ProjectName\":\"Resources\",\"RecordId\":1,\"fieldValues\":[{\"ID\":2,\"Value\":\"?\"},{\"ID\":24,\"Value\":\"?\"}]}"));
            Assert.Equal("2=CB-01;24=1|True", settings["Data"] + "|" + settings["Result"]);
        }

        [Fact]
        public void RecordsAreUpdatedDeletedAndAddedByTheirTypesAllocationRuleOrFromLines()
        {
            // UpdateFields writes the same value into every listed record.
            Assert.True((bool)JObject.Parse(Post("vzc/Resources/UpdateFields/0", "{\"ProjectID\":18,\"RecordIDs\":[1,3],\"FieldValues\":[{\"ID\":23,\"Value\":\"Acer\"}]}"))["Result"]);
            Assert.Equal("Acer|Acer", Row(1, "[tManufacturer]") + "|" + Row(3, "[tManufacturer]"));

            // A Chromebook is given from stock (CB-01), then made when none is left.
            Assert.Equal("1", Post("vzc/Resources/Add/0", "{\"FieldValues\":[{\"ID\":4,\"Value\":7200},{\"ID\":10,\"Value\":3}]}"));
            // The stock Chromebook, record 1, is allocated to 3 rather than a new record being
            // created.
            Assert.Equal("3", Row(1, "[nAllocatedTo]"));
            // With no Chromebook left in stock, a new record 10 is created for 4.
            Assert.Equal("10", Post("vzc/Resources/Add/0", "{\"FieldValues\":[{\"ID\":4,\"Value\":7200},{\"ID\":10,\"Value\":4}]}"));
            Assert.Equal("7200|4", Row(10, "[nAssetType],[nAllocatedTo]"));
            // Without an allocation target, nothing is added and the answer is "0".
            Assert.Equal("0", Post("vzc/Resources/Add/0", "{\"FieldValues\":[{\"ID\":4,\"Value\":7200}]}"));

            // Headsets from lines of serial and tag; a line whose type is unknown is given back.
            JObject added = JObject.Parse(Post("vzc/Resources/AddMultiple/0", "{\"CommonFieldVals\":\"11=7201&1=Headset\",\"UniqueFieldVals\":\"HS-1,T-H1\\nHS-2,T-H2\",\"UniqueFields\":[{\"ID\":2},{\"ID\":8}]}"));
            Assert.True((bool)added["Result"]);
            // Record 12 is the second line, HS-2, with the common name and type applied.
            Assert.Equal("Headset|HS-2|T-H2|7201", Row(12, "[tName],[tSerialNumber],[tAssetTag],[nAssetType]"));
            added = JObject.Parse(Post("vzc/Resources/AddMultiple/0", "{\"CommonFieldVals\":\"11=Nothing\",\"UniqueFieldVals\":\"X-1,T-X1\",\"UniqueFields\":[{\"ID\":2},{\"ID\":8}]}"));
            // The type "Nothing" is unknown, so the line is returned whole in FailedVals along
            // with the message.
            Assert.Equal("X-1,T-X1|No Asset Type found.", added["Data"]["Errors"][0]["FailedVals"] + "|" + added["Data"]["Errors"][0]["ErrorMsg"]);

            Assert.True((bool)JObject.Parse(Post("vzc/Resources/DeleteBatch/0", "{\"Project\":18,\"RecordIDs\":[10,11]}"))["Result"]);
            Assert.Equal(0, _resources.ExecuteQuery("SELECT [nID] FROM [tblDts] WHERE [nID] IN (10,11)").Tables[0].Rows.Count);
        }

        [Fact]
        public void AssetsAreConfirmedAcceptedCheckedInAndOutAndListedInANewContainer()
        {
            Assert.True((bool)JObject.Parse(Post("vzc/Resources/UserConfirmation/0", "{\"Project\":18,\"RecordIDs\":[2]}"))["Result"]);
            Assert.NotEqual("", Row(2, "[dUserConfirmation]"));
            // An unknown request ID redirects to the error page.
            Assert.Equal("/connect/Error.html", App.GetAsync("vzc/Resources/AcceptAsset/0?RequestComplete=unknown").Result.Headers.Location.OriginalString);
            Assert.Equal("/Good", App.GetAsync("vzc/Resources/AcceptAsset/0?RequestComplete=accept-cb-02").Result.Headers.Location.OriginalString);
            // Once the asset is accepted, its stored accept UID is empty.
            Assert.Equal("", Row(2, "[tUIDAcceptAsset]"));

            // Checked in: ann's is, the one in stock is skipped, a lost one cannot be, an unknown
            // one is not there. Checked out to ann: only the ones in stock.
            Assert.Equal("CIO_CHECKED:CB-02,ERR_EXISTS:NOPE,ERR_ABLE:LP-03",
                Errors(Post("vzc/Resources/CIOMultiple/0", "{\"Project\":18,\"Values\":[\"CB-02\",\"T-01\",\"NOPE\",\"LP-03\"],\"CheckOption\":1,\"DoApply\":1}")));
            // Checking in record 2 clears its allocation to 0 and does not mark it for repair.
            Assert.Equal("0|False", Row(2, "[nAllocatedTo],[fSendForRepair]"));
            Assert.Equal("CIO_CHECKED:CB-01,ERR_ABLE:LP-03",
                Errors(Post("vzc/Resources/CIOMultiple/0", "{\"Project\":18,\"Values\":[\"CB-01\",\"LP-03\"],\"CheckOption\":2,\"AllocatedTo\":2,\"DoApply\":1}")));
            // Of the values given, only CB-01, the one in stock, is checked out, and it is
            // allocated to 2.
            Assert.Equal("2", Row(1, "[nAllocatedTo]"));

            // A new container takes the list: its items get the action and are its required assets, its revision moves on.
            Assert.Equal("NOPE", Errors(Post("vzc/Resources/AddListToContainer/0", "{\"Project\":18,\"Values\":[\"CB-01\",\"T-02\",\"NOPE\"],\"CheckOption\":4}")));
            // The CheckOption value 4 is written into each item's to-do actions.
            Assert.Equal("4", Row(1, "[tToDoActions]"));
            // The new container is record 10, of type 7207. Its required assets are the found
            // items 1 and 2, and NOPE is reported instead.
            Assert.Equal("7207|3|2|1;2", Row(10, "[nAssetType],[nTrackAs],[nRevision],[mRequiredAssets]"));
        }

        [Fact]
        public void ADeviceThatMovedMoreThan5KmTakesItsNewPlaceAndItsUser()
        {
            Post("vzc/Resources/DeviceMonitor/0", "{\"LocationLatitude\":51.52,\"LocationLongitude\":-0.12,\"Device\":\"CB-01\",\"User\":\"ann\"}");
            // 51.52 is about 2 km from the stored latitude of 51.5, which is within 5 km, so the
            // place is kept but the user is still set.
            Assert.Equal("51.500000|ann", Row(1, "[cLocationLatitude],[tPrimaryUser]"));
            Post("vzc/Resources/DeviceMonitor/0", "{\"LocationLatitude\":52.2,\"LocationLongitude\":0.12,\"Device\":\"CB-01\",\"User\":\"\"}");
            // About 78 km away, so the new coordinates are taken. An empty User leaves the
            // existing user in place.
            Assert.Equal("52.200000|0.120000|ann", Row(1, "[cLocationLatitude],[cLocationLongitude],[tPrimaryUser]"));
            Assert.Equal("Device with ID: NOPE does not exist.", Errors(Post("vzc/Resources/DeviceMonitor/0", "{\"Device\":\"NOPE\"}")));
        }
    }
}
