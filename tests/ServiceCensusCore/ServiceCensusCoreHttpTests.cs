/*
 * Tests the running web app end to end over HTTP. One shared HttpClient never follows redirects,
 * so each test can read a body or a 302 target. Get asserts a 200 and returns the body, RedirectOf
 * asserts a 302 and returns the Location as sent, and Post returns whatever body comes back
 * without checking status. Some tests also open the app's databases or files directly, to check
 * what a request changed or to put it back, so they rely on the sample data and on the folder
 * layout around the test assembly. Token and WithToken get OAuth bearer tokens and send them to
 * routes that refuse callers without one.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using MqCenCore;
using Xunit;

namespace Census.Tests.ServiceCensusCoreTests
{
    /// <summary>
    /// The ServiceCensusCore web app over HTTP at /connect, served by scripts/test.sh as
    /// scripts/start-connect.sh serves it (port 8080). Pages act as the app's configured user, ann.
    /// </summary>
    public class ServiceCensusCoreHttpTests
    {
        /// <summary>
        /// Turning off AllowAutoRedirect is what lets RedirectOf and AssertSentToSignIn see a 302
        /// at all; if redirects were followed, they would only see the final page. The client is
        /// static and shared by every test.
        /// </summary>
        private static readonly HttpClient App = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            // The trailing slash matters: relative URLs such as "vz/..." resolve under /connect/,
            // and without it they would replace the last path segment.
            BaseAddress = new Uri("http://127.0.0.1:8080/connect/")
        };

        /// <summary>
        /// Blocks on .Result, and the assertion message carries the URL, the status and the body,
        /// so a failure shows what the server answered.
        /// </summary>
        private static string Get(string url)
        {
            HttpResponseMessage response = App.GetAsync(url).Result;
            // The body is read before the status assertion so that it can be put into the failure
            // message.
            string body = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == HttpStatusCode.OK, url + ": " + response.StatusCode + " " + body);
            return body;
        }

        /// <summary>
        /// Returns OriginalString rather than AbsoluteUri, so a relative Location such as
        /// "/connect/logon.asp?..." compares exactly as the server sent it.
        /// </summary>
        private static string RedirectOf(string url)
        {
            HttpResponseMessage response = App.GetAsync(url).Result;
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            return response.Headers.Location.OriginalString;
        }

        /// <summary>A refused request (401) goes to the Azure sign-in, which the sample's installation has on.</summary>
        internal static void AssertSentToSignIn(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // Compares against AbsoluteUri, so the Location must be absolute and must begin with
            // the authority host taken from the test process's AZURE_AUTHORITY_HOST environment
            // variable.
            Assert.StartsWith(Environment.GetEnvironmentVariable("AZURE_AUTHORITY_HOST"), response.Headers.Location.AbsoluteUri);
        }

        /// <summary>
        /// Unlike Get, nothing is asserted about the status; callers compare the body itself,
        /// including error answers.
        /// </summary>
        private static string Post(string url, HttpContent content)
        {
            return App.PostAsync(url, content).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void DeepLinksGoToTheLogonsViewSessionOrToTheLogonPage()
        {
            // Ann's logon holds a session on the Assets view: the link opens it, with the query
            // string's parameters that name no ID and the record's ID.
            Assert.Equal("http://127.0.0.1:8080/connect/view/Assets?token=sample-token&x=1&ID=5",
                RedirectOf("vz/IT%20Assets/Assets/5?token=sample-token&ViewID=3&x=1"));
            // A view the logon has no session on gets a new session in the logon's virtual directory.
            Assert.Equal("http://127.0.0.1:8080/connect/view/Users?token=sample-token&ID=2&QueryID=1",
                RedirectOf("vz/Users/Users/2/1?token=sample-token"));
            // Every failed deep link falls back to logon.asp with UD=1 and the record ID. An
            // unknown token is passed on as given, as the next line shows, and with no token the
            // parameter is left out altogether.
            Assert.Equal("/connect/logon.asp?UD=1&token=sample-token&ID=5", RedirectOf("vz/IT%20Assets/NoSuchView/5?token=sample-token"));
            Assert.Equal("/connect/logon.asp?UD=1&token=unknown&ID=5", RedirectOf("vz/IT%20Assets/Assets/5?token=unknown"));
            Assert.Equal("/connect/logon.asp?UD=1&ID=5", RedirectOf("vz/IT%20Assets/Assets/5"));
        }

        [Fact]
        public void TheNextVirtualDirectoryIsTheUsersOwnElseTheLeastUsed()
        {
            // A logon that already has a virtual directory gets that one back. A logon without
            // one, as in the next line, gets the least used directory, which in the sample data is
            // connect2.
            Assert.Equal("connect", Get("vzvd/ann/GetNextVD"));
            Assert.Equal("connect2", Get("vzvd/bob/GetNextVD"));
        }

        [Fact]
        public void TokensAreSignedAndAValidOneIsKept()
        {
            string token = Get("TokenCreator");
            // A token is 32 hex characters, a dot, then 64 hex characters. The next line shows
            // that each call without a token issues a new one.
            Assert.Matches("^[0-9a-f]{32}\\.[0-9a-f]{64}$", token);
            Assert.NotEqual(token, Get("TokenCreator"));
            // A valid token passed back in is returned unchanged rather than replaced.
            Assert.Equal(token, Get("TokenCreator?token=" + token));
            // Swaps the first character for another hex digit, so the format stays valid but the
            // signature no longer matches. For example, "a3..." becomes "0a3..."'s counterpart
            // "03..." and "0f..." becomes "1f...". The app then issues a new token instead of
            // echoing the forged one.
            string forged = (token[0] == '0' ? "1" : "0") + token.Substring(1);
            Assert.NotEqual(forged, Get("TokenCreator?token=" + forged));
        }

        [Fact]
        public void AnAgentUploadsAFileThenDownloadsAndDeletesIt()
        {
            // A random six-hex-digit HTTPID keeps this run's stored file apart from files left by
            // earlier runs.
            string id = "PC-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The upload answers the string "True". A download must repeat the same HTTPID, FN and
            // ID to reach the file.
            Assert.Equal("True", Post("App/SyncAgentFile?HTTPID=" + id + "&FN=inventory.xml&ID=7", new StringContent("<inventory/>", Encoding.UTF8, "text/xml")));
            string download = "App/SyncAgentFile?HTTPID=" + id + "&FN=inventory.xml&ID=7&Mode=2";
            // KF=1 keeps the file after the download, so the plain Mode=2 download that follows
            // still finds it and then removes it. The third call finds nothing and gets "Invalid
            // request".
            Assert.Equal("<inventory/>", Get(download + "&KF=1"));
            Assert.Equal("<inventory/>", Get(download));
            Assert.Equal("Invalid request", Get(download));
            // Path-like values ".." and "." in HTTPID and ID get "Invalid request" rather than the
            // contents of Web.config.
            Assert.Equal("Invalid request", Get("App/SyncAgentFile?HTTPID=..&FN=Web.config&ID=.&Mode=2"));
        }

        [Fact]
        public void ExternalImportFilesAreKeptOnlyForEntitiesTheConnectorSynchronizes()
        {
            // Resolved three levels above the test assembly's folder. This is where the running
            // app writes external imports, one subfolder per ImpID.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(ServiceCensusCoreHttpTests).Assembly.Location), "../../../ServiceCensusCore/ExternalImports");
            string name = Guid.NewGuid().ToString("N") + ".csv";
            var upload = new MultipartFormDataContent { { new StringContent("serial\nSN-1"), "file", "laptops.csv" } };
            // A multipart upload whose file part is named "file". The ImpID names the import, and
            // the file is kept under a subfolder of that name.
            Assert.Equal("True", Post("App/SyncAgentFile?ImpID=Assets%20-%20SCCM%20Laptops&FN=" + name, upload));
            // The Monitors import also answers "True" even though nothing is kept for it, so only
            // the file system checks below tell the two imports apart.
            Assert.Equal("True", Post("App/SyncAgentFile?ImpID=Assets%20-%20SCCM%20Monitors&FN=" + name, new StringContent("x")));
            Assert.Equal("serial\nSN-1", File.ReadAllText(Path.Combine(folder, "Assets - SCCM Laptops", name)));
            Assert.False(File.Exists(Path.Combine(folder, "Assets - SCCM Monitors", name)));
        }

        [Fact]
        public void IconsAreTheRecordsUploadedOneElseTheViewsOwnElseItsDefault()
        {
            // Preload answers JSON. The containment test is turned into "True" so that a failure
            // prints a short value.
            Assert.Equal("True", Get("ViewIcon/Preload").Contains("\"Result\":true").ToString());
            // The record IDs in project 15 that have an uploaded icon, joined by semicolons.
            Assert.Equal("1;4", Get("15/GetIconRecs"));
            Assert.Contains("<svg", Get("15/ViewIcon/1"));
            // The NoCache route serves the same uploaded SVG. The fill colour pins that it is
            // record 4's own file.
            Assert.Contains("fill=\"#684\"", Get("15/ViewIconNoCache/4"));
            // tablet.svg is the uploaded icon file behind record 4. Moving it aside leaves the
            // record with no icon file.
            string tablet = Path.Combine(Path.GetDirectoryName(typeof(ServiceCensusCoreHttpTests).Assembly.Location), "../../../db/files/assets/icons/tablet.svg");
            // The file is put back in finally, so a failing assertion cannot leave the sample data
            // without this icon.
            File.Move(tablet, tablet + ".away");
            try
            {
                // When the record's icon file is missing, the route redirects to the default
                // record icon image.
                Assert.Equal("/connect/theme/images/images/sliconrec.png", RedirectOf("15/ViewIcon/4"));
            }
            finally
            {
                File.Move(tablet + ".away", tablet);
            }
            // View=1 asks for the view's own icon, and the answer is the same with or without a
            // record ID, as the next line shows.
            Assert.Equal("/connect/theme/images/views/assets.svg", RedirectOf("15/ViewIcon/3?View=1"));
            Assert.Equal("/connect/theme/images/views/assets.svg", RedirectOf("15/ViewIcon?View=1"));
            // In project 8, view 2 falls back to the project's image, which is named by the
            // project ID.
            Assert.Equal("/connect/theme/images/projects/8.png", RedirectOf("8/ViewIconNoCache/2?View=2"));
            // Updating record 4's icon succeeds and leaves the list of records with icons
            // unchanged.
            Assert.Contains("\"Result\":true", Get("15/UpdateViewIcon/4"));
            Assert.Equal("1;4", Get("15/GetIconRecs"));
        }

        [Fact]
        public void ChoiceListsAnswerTheirSqlAndValues()
        {
            // GetSQL returns the SQL text behind field 4's choice list in project 15.
            Assert.Equal("SELECT [nID],[tName] FROM [tblAssetType] ORDER BY [tName]", Get("VNChoices/GetSQL?Proj=15&FID=4"));
            // Only names matching the term "In " come back, ordered by name rather than by ID,
            // which gives the order 3, 2, 1.
            Assert.Equal("[{\"ID\":3,\"Name\":\"In Repair\"},{\"ID\":2,\"Name\":\"In Stock\"},{\"ID\":1,\"Name\":\"In Use\"}]",
                Get("VNChoices/GetValues?Proj=15&FID=3&term=In%20"));
            // EndsWith is used because only the tail of the answer, its rows ordered by tName, is
            // pinned.
            Assert.EndsWith("{\"nID\":101,\"tName\":\"Laptop\"},{\"nID\":103,\"tName\":\"Projector\"},{\"nID\":102,\"tName\":\"Tablet\"}]}",
                Get("VNChoices/GetValues_Simple?Proj=15&TBL=tblAssetType&DS=64"));
        }

        [Fact]
        public void FeaturesAreThoseOfTheUsersGroups()
        {
            // Feature 1 is off and feature 2 is on for the configured user's groups. GetAll lists
            // only the enabled ones.
            Assert.Equal("False", Get("Features/IsEnabled/1"));
            Assert.Equal("True", Get("Features/IsEnabled/2"));
            Assert.Equal("[{\"ID\":2,\"Name\":\"EXPORT\"}]", Get("Features/GetAll"));
        }

        [Fact]
        public void ATabletCompletesABookingAndItsStatusIsRead()
        {
            // A fresh GUID as the booking ID, so CheckStatus starts out empty.
            string id = Guid.NewGuid().ToString("N");
            Assert.Equal("", Get("booking/CheckStatus/IT%20Assets/" + id));
            // The body of Complete is not checked, but Get still requires a 200. The start value
            // is then read back exactly as sent.
            Get("booking/Complete/IT%20Assets/" + id + "?start=2026-12-15T09:00");
            Assert.Equal("2026-12-15T09:00", Get("booking/CheckStatus/IT%20Assets/" + id));
        }

        [Fact]
        public void CurrencyValuesAreAddedAndMultipliedInTheirLocale()
        {
            // The dollar sign is accepted: in en-US, 1.50 + 2.25 gives 3.75.
            Assert.Equal("3.75", Get("VNMathCalc/APlusB_Curr?V1=1.50&V2=$2.25&L=en-US"));
            // In de-DE, 3 × 1,50 gives 4,50, with a decimal comma both read and written.
            Assert.Equal("4,50", Get("VNMathCalc/ATimesB_Curr?Q=3&V=1,50&L=de-DE"));
            // A value that cannot be parsed gives "0" rather than an error.
            Assert.Equal("0", Get("VNMathCalc/APlusB_Curr?V1=abc&V2=1&L=en-US"));
        }

        [Fact]
        public void TheAddAssetsSettingsAreReadShownAndSaved()
        {
            // All fields are ordered by caption, while the selected fields keep their saved order.
            // The unique candidates leave out Asset Type.
            Assert.Equal("{\"AllPossibleFields\":[{\"ID\":8,\"Caption\":\"Asset Tag\"},{\"ID\":4,\"Caption\":\"Asset Type\"},{\"ID\":1,\"Caption\":\"Name\"},{\"ID\":2,\"Caption\":\"Serial Number\"}],"
                + "\"SelectedPossibleFields\":[{\"ID\":1,\"Caption\":\"Name\"},{\"ID\":2,\"Caption\":\"Serial Number\"},{\"ID\":8,\"Caption\":\"Asset Tag\"}],"
                + "\"AllPossibleUniqueFields\":[{\"ID\":8,\"Caption\":\"Asset Tag\"},{\"ID\":1,\"Caption\":\"Name\"},{\"ID\":2,\"Caption\":\"Serial Number\"}],"
                + "\"SelectedUniqueFields\":[{\"ID\":2,\"Caption\":\"Serial Number\"},{\"ID\":8,\"Caption\":\"Asset Tag\"}]}", Get("vzconfig/Get/32"));
            // Type 1 lists every possible field in caption order and checks the selected ones.
            // Type 2 lists only the possible fields passed in selPossFlds, ordered by caption (8
            // before 2), and checks those in selUniqFlds.
            Assert.Equal(new[] { "8 checked", "4", "1 checked", "2 checked" }, Sliders(Get("vzconfig/GetSettingsUI/32?type=1")));
            Assert.Equal(new[] { "8", "2 checked" }, Sliders(Get("vzconfig/GetSettingsUI/32?type=2&selPossFlds=2,8&selUniqFlds=2")));

            // The unique fields kept are the selected ones, not all that could be.
            string save = "{\"SelectedPossibleFields\":[{\"ID\":2,\"Caption\":\"Serial Number\"},{\"ID\":4,\"Caption\":\"Asset Type\"}],"
                + "\"AllPossibleUniqueFields\":[{\"ID\":8,\"Caption\":\"Asset Tag\"},{\"ID\":2,\"Caption\":\"Serial Number\"}],\"SelectedUniqueFields\":[{\"ID\":8,\"Caption\":\"Asset Tag\"}]}";
            // The answer is the app's standard envelope: no data, a Result of true and no error
            // codes.
            Assert.Equal("{\"Data\":null,\"Result\":true,\"ErrorCodes\":[]}", Post("vzconfig/Save/32", new StringContent(save, Encoding.UTF8, "application/json")));
            Assert.Contains("\"SelectedPossibleFields\":[{\"ID\":2,\"Caption\":\"Serial Number\"},{\"ID\":4,\"Caption\":\"Asset Type\"}],", Get("vzconfig/Get/32"));
            // The unique fields are stored in the column as captions. Only "Asset Tag", the
            // selected one, is stored, not every candidate that was posted.
            Assert.Equal("Asset Tag", CyneZoTests.TestDb.Open("CensusConfig", CyneZo.VNDataStore.DataStoreType.cenDef).ExecuteScalar("SELECT [mAddAssetsUniqueFields] FROM [tblDts] WHERE [nID]=32"));
            // The restore identifies fields by caption only, without IDs, and its answer is not
            // checked.
            string restore = "{\"SelectedPossibleFields\":[{\"Caption\":\"Name\"},{\"Caption\":\"Serial Number\"},{\"Caption\":\"Asset Tag\"}],\"SelectedUniqueFields\":[{\"Caption\":\"Serial Number\"}]}";
            Post("vzconfig/Save/32", new StringContent(restore, Encoding.UTF8, "application/json"));
        }

        private static string[] Sliders(string html)
        {
            // For each non-empty line, takes the text between the first value=" and the next
            // quote, and adds " checked" if the line contains it. For example, <input value="8"
            // checked> gives "8 checked". A line with no value=" throws IndexOutOfRangeException.
            return html.Split('\n').Where(l => l.Length > 0).Select(l => (l.Split(new[] { "value=\"" }, StringSplitOptions.None)[1].Split('"')[0] + (l.Contains(" checked") ? " checked" : ""))).ToArray();
        }

        [Fact]
        public void AListFieldGivesTheXmlGridOfItsSubRecords()
        {
            // The answer is a grid: a head element holding column elements, then row elements
            // holding cell elements.
            XElement rows = XElement.Parse(Get("vzuilist/Users/GetListXML?FieldID=4&DtsRecordID=2"));
            // The columns are RECID, the sub-record fields 9, 1, 2 and 3, then LINK.
            Assert.Equal(new[] { "RECID", "9", "1", "2", "3", "LINK" }, rows.Element("head").Elements("column").Select(c => (string)c.Attribute("id")));
            // Record 2's list field yields records 1 and 5. Each row ends with a deep link in the
            // vz/{directory}/{view}/{ID} form.
            Assert.Equal(new[] { "1|1|Laptop 01|SN-1001|In Use|/connect/vz/IT%20Assets/Assets/1", "5|5|Tablet 02|SN-2002|In Use|/connect/vz/IT%20Assets/Assets/5" },
                rows.Elements("row").Select(r => string.Join("|", r.Elements("cell").Select(c => c.Value))));
            Assert.Contains("<div id=\"uilist\">", Get("vzuilist/Users/Index"));
        }

        [Fact]
        public void TheBusinessRuleTestTakesTheRulesActionsOnTheRecord()
        {
            // Runs rule 1 of project 15 against record 6 and answers "1". The rule's effect is
            // then read outside HTTP.
            Assert.Equal("1", Get("brls/TestActionsOnRecord/15/6?DtsRecordID=6&BusinessRule.ProjectID=15&BusinessRule.RuleID=1"));
            // A session from the core library reads the record straight from the data, and is
            // closed once the value has been read.
            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn();
            Assert.Equal("AUDITED", session.Projects.Get(15).Records.GetRecord(6).GetFieldValueS(Asset.DtsFields.AssetTag));
            session.CloseSession();
            Assert.Contains("<div id=\"rulesactions\">", Get("RulesActions/Index"));
        }

        [Fact]
        public void TheAppStartsInTheTrustedSessionThatSetsTheHealthCheckCultureAndSignInOptions()
        {
            Assert.Equal("BRAVOVIO Health Check Passed.", Get("App/HealthCheck"));
            // The installation has no culture of its own: the start-up's default, English.
            Assert.Equal("en", Get("App/GetCulture"));
            // The resources request redirects to the script file of the current culture, en.
            Assert.Equal("/connect/Assets/localization/en/Resourcesv.en.js", RedirectOf("vzui/Assets/GetResources"));
            // Google and Azure sign-in are on: rule 52's client, integration 59.
            Assert.Equal("{\"GoogleClientID\":\"census-sample.apps.googleusercontent.com\",\"GoogleAPIKey\":null,\"MSAzureAuthEnabled\":\"1\"}", Get("App/LogonPageInfo"));
        }

        [Fact]
        public void ATrustedCallerGetsALogonTokenWhoseSessionItsTokenKeepsAlive()
        {
            // A caller key other than the configured one gets an empty body but still a 200.
            Assert.Equal("", Get("Logon?s=other&UN=ann"));
            string token = Get("Logon?s=CALLER_TOKEN_PLACEHOLDER&UN=ann");
            CyneZo.VNDataStore licences = CyneZoTests.TestDb.Open("CensusLic", CyneZo.VNDataStore.DataStoreType.cenLicenses);
            // Finds the session row that the logon created, by logon name and token.
            string id = licences.ExecuteScalar("SELECT [nID] FROM [tblViewSessions] WHERE [tLogonName]='ann' AND [tToken]='" + token + "'").ToString();
            // Moves the timestamp far into the past, so the last assertion proves that
            // UpdateSessionStatus refreshed it.
            licences.ExecuteNonQuery("UPDATE [tblViewSessions] SET [dTimestamp]='2024-01-01' WHERE [nID]=" + id);
            // A token with its first character changed is refused with "False".
            Assert.Equal("False", Get("UpdateSessionStatus/" + id + "?token=" + (token[0] == '0' ? "1" : "0") + token.Substring(1)));
            Assert.Equal("True", Get("UpdateSessionStatus/" + id + "?token=" + token));
            // The refreshed timestamp must fall within five minutes of the test machine's clock.
            Assert.True((DateTime)licences.ExecuteScalar("SELECT [dTimestamp] FROM [tblViewSessions] WHERE [nID]=" + id) > DateTime.Now.AddMinutes(-5));
        }

        /// <summary>A POST to /token with the form's values; the answer's JSON.</summary>
        private static Newtonsoft.Json.Linq.JObject Token(string form)
        {
            HttpResponseMessage response = App.PostAsync("token", new StringContent(form, Encoding.UTF8, "application/x-www-form-urlencoded")).Result;
            var answer = Newtonsoft.Json.Linq.JObject.Parse(response.Content.ReadAsStringAsync().Result);
            // Every call also checks the status: 200 when the answer carries access_token, and 400
            // otherwise.
            Assert.Equal(answer["access_token"] != null ? HttpStatusCode.OK : HttpStatusCode.BadRequest, response.StatusCode);
            return answer;
        }

        [Fact]
        public void TheTokenEndpointGrantsBearerTokensToProductUsersAndRefusesOthers()
        {
            // The client is a product user and password; so is the resource owner.
            var clientGrant = Token("grant_type=client_credentials&client_id=admin&client_secret=admin");
            // A bearer token that expires after 86400 seconds, one day.
            Assert.Equal("bearer|86400", clientGrant["token_type"] + "|" + clientGrant["expires_in"]);
            Assert.NotNull(Token("grant_type=password&client_id=admin&client_secret=admin&username=ann&password=ann")["access_token"]);

            Assert.Equal("invalid_grant", (string)Token("grant_type=password&client_id=admin&client_secret=admin&username=ann&password=bad")["error"]);
            Assert.Equal("invalid_client", (string)Token("grant_type=client_credentials&client_id=admin&client_secret=bad")["error"]);
            // Without client credentials, the answer has exactly two property values, joined in
            // order: the error code and its message.
            Assert.Equal("invalid_credentials|Missing credentials", string.Join("|", Token("grant_type=password&username=ann&password=ann").Properties().Select(p => (string)p.Value)));
            // A refresh_token grant is refused even when the client credentials are valid.
            Assert.Equal("unsupported_grant_type", (string)Token("grant_type=refresh_token&client_id=admin&client_secret=admin")["error"]);
        }

        /// <summary>The body of a request that brings the bearer token (and a JSON body when given).</summary>
        private static string WithToken(string token, string url, string json = null)
        {
            // Sent as a GET when there is no JSON body, and as a POST when there is one.
            var request = new HttpRequestMessage(json == null ? HttpMethod.Get : HttpMethod.Post, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            // The status is not checked; the body is returned whatever it is.
            return App.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void TheFinesAppReadsFinesTheirTypesAndLocationsAndPaysFinesWithABearerTokenOnly()
        {
            // Without a token, the route redirects to the sign-in.
            AssertSentToSignIn(App.GetAsync("InTouch/Get").Result);
            string token = (string)Token("grant_type=client_credentials&client_id=admin&client_secret=admin")["access_token"];
            // Opened outside the try so that the finally block can undo the payments.
            var charges = CyneZoTests.TestDb.Open("CensusCharges", CyneZo.VNDataStore.DataStoreType.cenDat);
            try
            {
                // Single throws if fine 2 is missing or listed twice.
                var fine = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.Linq.JArray.Parse(WithToken(token, "InTouch/Get")).Single(f => (int)f["fineId"] == 2);
                // Nothing has been paid yet, so the balance equals the amount, 15.
                Assert.Equal("2|Overdue books|15|15|1", string.Join("|", fine["personId"], fine["description"], fine["amount"], fine["balance"], fine["typeId"]));
                Assert.Equal("[{\"id\":1,\"name\":\"Library fine\"},{\"id\":2,\"name\":\"Lost device\"}]", WithToken(token, "InTouch/Items"));
                // The people's locations (the imports add some).
                string locations = WithToken(token, "InTouch/Locations");
                Assert.Contains("{\"id\":1,\"name\":\"North School\"}", locations);
                Assert.Contains("{\"id\":2,\"name\":\"South School\"}", locations);

                // A payment of more than the balance is refused; two pay the fine off, and it is
                // no longer listed.
                Assert.Equal("False", WithToken(token, "InTouch/Update", "{\"chargeUpdates\":[{\"fineId\":2,\"amount\":20}]}"));
                // 10 of the 15 is accepted, which leaves a balance of 5, shown with four decimal
                // places.
                Assert.Equal("True", WithToken(token, "InTouch/Update", "{\"chargeUpdates\":[{\"fineId\":2,\"amount\":10}]}"));
                Assert.Contains("\"balance\":5.0000", WithToken(token, "InTouch/Get"));
                // The remaining 5 clears the balance, after which the fine drops out of the list.
                Assert.Equal("True", WithToken(token, "InTouch/Update", "{\"chargeUpdates\":[{\"fineId\":2,\"amount\":5}]}"));
                Assert.DoesNotContain("\"fineId\":2,", WithToken(token, "InTouch/Get"));
            }
            finally
            {
                // Clearing cAmountPaid puts the fine back to unpaid, whichever assertion failed.
                charges.ExecuteNonQuery("UPDATE [tblDts] SET [cAmountPaid]=NULL WHERE [nID]=2");
            }
        }

        [Fact]
        public void TheAndroidAppIsAnsweredWithABearerTokenOnly()
        {
            AssertSentToSignIn(App.GetAsync("AndroidApp/Get").Result);
            string token = (string)Token("grant_type=client_credentials&client_id=admin&client_secret=admin")["access_token"];
            var request = new HttpRequestMessage(HttpMethod.Get, "AndroidApp/Get");
            // A token whose first character is replaced with "0" is refused like a missing one.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "0" + token.Substring(1));
            AssertSentToSignIn(App.SendAsync(request).Result);
            request = new HttpRequestMessage(HttpMethod.Get, "AndroidApp/Get");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            // With the valid token, the answer is an empty JSON array.
            Assert.Equal("[]", App.SendAsync(request).Result.Content.ReadAsStringAsync().Result);
        }
    }
}
