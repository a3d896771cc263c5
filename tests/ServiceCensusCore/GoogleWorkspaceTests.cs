using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using CyneZo;
using MqCenCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Census.Tests.ServiceCensusCoreTests
{
    /// <summary>
    /// The Google Workspace operations (GSuite/{action}/{id}), their consent through
    /// AuthCallback/IndexAsync and Google sign-in, of the app as scripts/start-connect.sh serves it,
    /// against the Google stand-in (scripts/google.sh): the sample's rule 52 (North District).
    /// </summary>
    public class GoogleWorkspaceTests : IDisposable
    {
        /// <summary>
        /// The base ends in a slash, and operation paths are appended without a leading one.
        /// </summary>
        private const string App = "http://127.0.0.1:8080/connect/";
        /// <summary>
        /// Paths such as "_test/seed" are appended directly, so the variable's value must end in a
        /// slash.
        /// </summary>
        private static readonly string StandIn = Environment.GetEnvironmentVariable("CENSUS_GOOGLE_URL");
        /// <summary>
        /// With redirects off, a redirect comes back as the response itself, and its Location
        /// header can be asserted.
        /// </summary>
        private static readonly HttpClient Browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        /// <summary>
        /// Opened for each instance; used to read tblDts row 52, which holds the integration's
        /// token and organization.
        /// </summary>
        private readonly VNDataStore _config = CyneZoTests.TestDb.Open("CensusConfig", VNDataStore.DataStoreType.cenDef);
        private readonly VNDataStore _assets = CyneZoTests.TestDb.Open("CensusAssets", VNDataStore.DataStoreType.cenDef);

        public GoogleWorkspaceTests()
        {
            Reset();
        }

        /// <summary>What the operations imported and stored is taken out; the stand-in holds its sample data.</summary>
        public void Dispose()
        {
            Reset();
            new RecordImporterTests.GoogleImportTests().Dispose();
            CyneZoTests.TestDb.Open("CensusLic", VNDataStore.DataStoreType.cenLicenses).ExecuteNonQuery("DELETE FROM [tblUsers] WHERE [nID]>4");
        }

        private void Reset()
        {
            // Answer first asserts status 200, then this asserts that the JSON's Result is true.
            Assert.True((bool)Answer("GSuite/Reset/52")["Result"]);
            using (var client = new WebClient())
            {
                // The whole sample file is posted to the server's seed endpoint, which replaces
                // its data.
                client.UploadString(StandIn + "_test/seed", System.IO.File.ReadAllText(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(GoogleWorkspaceTests).Assembly.Location), "../../../db/google.json")));
            }
        }

        private static string StandInCall(string path, string body)
        {
            using (var client = new WebClient())
            {
                return client.UploadString(StandIn + path, body);
            }
        }

        private static JObject Answer(string url, HttpContent body = null)
        {
            // GET when there is no body, POST otherwise; .Result blocks until the answer arrives.
            HttpResponseMessage response = body == null ? Browser.GetAsync(App + url).Result : Browser.PostAsync(App + url, body).Result;
            // The failure message includes the Location header, so an unexpected redirect, for
            // example to consent, shows where it pointed.
            Assert.True(response.StatusCode == HttpStatusCode.OK, url + ": " + response.StatusCode + " " + response.Headers.Location);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        private static void AssertDone(string url, HttpContent body = null)
        {
            JObject answer = Answer(url, body);
            // The whole answer goes into the failure message, so the app's error text shows.
            Assert.True((bool)answer["Result"], url + ": " + answer);
        }

        /// <summary>An operation without a stored token: to Google's consent, back through the callback and to the operation again.</summary>
        private static Uri Consent(string url)
        {
            // Without a stored token the operation answers with a redirect to the server's consent
            // endpoint.
            Uri consent = Browser.GetAsync(App + url).Result.Headers.Location;
            Assert.StartsWith(StandIn + "o/oauth2/v2/auth?", consent.AbsoluteUri);
            // The server answers consent at once with a redirect to the app's callback, carrying
            // code and state.
            Uri callback = Browser.GetAsync(consent).Result.Headers.Location;
            Assert.StartsWith(App + "AuthCallback/IndexAsync?", callback.AbsoluteUri);
            // The callback is returned without being followed, so a caller can follow it, alter it
            // or drop it.
            return callback;
        }

        /// <summary>The device as the stand-in holds it (read with the sample client's own token).</summary>
        private static JToken Device(string deviceID)
        {
            using (var client = new WebClient())
            {
                // Form-encoded refresh-token grant to the token endpoint, independent of the app's
                // stored token.
                string token = (string)JObject.Parse(client.UploadString(StandIn + "token", "grant_type=refresh_token&client_id=census-sample.apps.googleusercontent.com"
                    + "&client_secret=sample-google-secret&refresh_token=sample-google-refresh-token"))["access_token"];
                client.Headers["Authorization"] = "Bearer " + token;
                // Lists all ChromeOS devices of customer C01north and picks the matching deviceId;
                // First throws when there is none.
                return JObject.Parse(client.DownloadString(StandIn + "admin/directory/v1/customer/C01north/devices/chromeos"))["chromeosdevices"]
                    .First(d => (string)d["deviceId"] == deviceID);
            }
        }

        private string StoredToken()
        {
            // mConfiguration holds the token as JSON; a missing or non-string value becomes "",
            // which is what the tests compare with after Reset.
            return _config.ExecuteScalar("SELECT [mConfiguration] FROM [tblDts] WHERE [nID]=52") as string ?? "";
        }

        private object AssetField(string field, string deviceID)
        {
            // The named column of the asset row whose tExternalID is the device ID.
            return _assets.ExecuteScalar("SELECT [" + field + "] FROM [tblDts] WHERE [tExternalID]='" + deviceID + "'");
        }

        [Fact]
        public void TheConsentKeepsTheTokenOnTheIntegrationAndTiesItsTenantToAnOrganization()
        {
            // Following the callback exchanges the code and redirects back to the operation, with
            // intid=52&reent=1& appended.
            HttpResponseMessage back = Browser.GetAsync(Consent("GSuite/SyncOUs/52")).Result;
            Assert.Equal(App + "GSuite/SyncOUs/52?intid=52&reent=1&", back.Headers.Location.AbsoluteUri);
            // The re-entry URL then runs the operation itself with the token just stored.
            AssertDone("GSuite/SyncOUs/52?intid=52&reent=1&");
            JObject token = JObject.Parse(StoredToken());
            Assert.StartsWith("ya29.", (string)token["access_token"]);
            Assert.NotNull((string)token["refresh_token"]);
            // Besides the token, the consent sets nOrganization on the integration row.
            Assert.NotNull(_config.ExecuteScalar("SELECT [nOrganization] FROM [tblDts] WHERE [nID]=52"));
        }

        [Fact]
        public void TheCallbackAnswersARefusedConsentABadCodeAndAForeignStateWithAnError()
        {
            Uri callback = Consent("GSuite/SyncOUs/52");
            string query = callback.Query;
            string code = System.Web.HttpUtility.ParseQueryString(query)["code"];
            // The code appears percent-escaped in the URL, so the escaped form is what gets
            // replaced; a bad code returns an "Error: " page and stores nothing.
            Assert.StartsWith("Error: ", Browser.GetStringAsync(callback.AbsoluteUri.Replace(Uri.EscapeDataString(code), "bad-code")).Result);
            Assert.Equal("", StoredToken());
            // The code is exchanged before the state is checked: the token is kept, the page is not given back.
            string state = System.Web.HttpUtility.ParseQueryString(query)["state"];
            Assert.Contains("State is invalid", Browser.GetStringAsync(callback.AbsoluteUri.Replace(Uri.EscapeDataString(state), Uri.EscapeDataString(state + "0"))).Result);
            // Clears the token that the exchange with the changed state kept, before the
            // refused-consent case.
            AssertDone("GSuite/Reset/52");

            // From here on the server answers consent with an access_denied error.
            StandInCall("_test/consent", "{\"error\":\"access_denied\"}");
            callback = Consent("GSuite/SyncOUs/52");
            Assert.StartsWith("Error: access_denied", Browser.GetStringAsync(callback).Result);
            Assert.Equal("", StoredToken());
            // The error's words are given back as text.
            Assert.StartsWith("Error: access_denied, Staff &amp; students only,", Browser.GetStringAsync(callback + "&error_description=" + Uri.EscapeDataString("Staff & students only")).Result);
        }

        [Fact]
        public void AnExpiredAccessTokenIsRefreshedWithTheStoredRefreshToken()
        {
            // One complete consent; following the callback stores the token and runs SyncOUs.
            Browser.GetAsync(Consent("GSuite/SyncOUs/52")).Wait();
            JObject token = JObject.Parse(StoredToken());
            // Kept only in the record (the app's session forgets it), issued two hours ago.
            AssertDone("GSuite/Reset/52");
            // Both timestamps are moved back two hours, so the token counts as expired whichever
            // of them is read.
            token["Issued"] = DateTime.Now.AddHours(-2);
            token["IssuedUtc"] = DateTime.UtcNow.AddHours(-2);
            // Written back as compact JSON wrapped in single quotes.
            _config.ExecuteNonQuery("UPDATE [tblDts] SET [mConfiguration]=" + MqUtilsNET.VNString.SurroundSingleQuote(token.ToString(Newtonsoft.Json.Formatting.None)) + " WHERE [nID]=52");
            // Succeeds without consent: the app refreshed the token, so the access token changed
            // and the refresh token stayed the same.
            AssertDone("GSuite/SyncOUs/52");
            JObject refreshed = JObject.Parse(StoredToken());
            Assert.NotEqual((string)token["access_token"], (string)refreshed["access_token"]);
            Assert.Equal((string)token["refresh_token"], (string)refreshed["refresh_token"]);

            // A refresh token that Google no longer takes is forgotten, in the record too: the
            // next operation asks for consent.
            AssertDone("GSuite/Reset/52");
            // The server does not accept this refresh token, so the refresh fails.
            token["refresh_token"] = "revoked";
            _config.ExecuteNonQuery("UPDATE [tblDts] SET [mConfiguration]=" + MqUtilsNET.VNString.SurroundSingleQuote(token.ToString(Newtonsoft.Json.Formatting.None)) + " WHERE [nID]=52");
            // The first call meets the failed refresh and clears the stored token.
            Browser.GetAsync(App + "GSuite/SyncOUs/52").Wait();
            Assert.Equal("", StoredToken());
            // The second call, with nothing stored, redirects to the Google server for consent.
            Assert.StartsWith(StandIn, Browser.GetAsync(App + "GSuite/SyncOUs/52").Result.Headers.Location.AbsoluteUri);
        }

        [Fact]
        public void TheWorkspaceOperationsRunOnTheIntegrationsDevicesUsersOusAndFiles()
        {
            // One consent up front; every operation below reuses the stored token.
            Browser.GetAsync(Consent("GSuite/SyncOUs/52")).Wait();
            AssertDone("GSuite/SyncUsers/52");
            // Some user with a north.example address, other than nID 10, must now exist.
            Assert.NotNull(CyneZoTests.TestDb.Open("CensusUsers", VNDataStore.DataStoreType.cenDef)
                .ExecuteScalar("SELECT [nID] FROM [tblDts] WHERE [tEmail] LIKE '%@north.example' AND [nID]<>10"));
            AssertDone("GSuite/SyncDevices/52");
            // The app's asset ID for device dev-1001, which UpdateDevice and MoveOU take in place
            // of the Google device ID.
            int asset = Convert.ToInt32(AssetField("nID", "dev-1001"));

            // Only Notes is checked afterwards, on the Google side.
            AssertDone("GSuite/UpdateDevice", new StringContent("{\"ID\":" + asset + ",\"ExternalID\":\"dev-1001\",\"AssetTag\":\"T-1001\",\"Notes\":\"cracked screen\",\"Location\":-5555,\"AllocatedToPerson\":-5555}", Encoding.UTF8, "application/json"));
            AssertDone("GSuite/MoveOU/" + asset + "?ou=" + Uri.EscapeDataString("/Schools/North High/Lab"));
            // An unknown OU still answers 200, but with Result false.
            Assert.False((bool)Answer("GSuite/MoveOU/" + asset + "?ou=" + Uri.EscapeDataString("/Nowhere"))["Result"]);
            // Each Device call reads the Google server afresh, so these show what the app sent.
            Assert.Equal("cracked screen", (string)Device("dev-1001")["notes"]);
            Assert.Equal("/Schools/North High/Lab", (string)Device("dev-1001")["orgUnitPath"]);
            AssertDone("GSuite/UpdateDevicesInGoogle/52");

            // A single multipart part named "file", with file name inventory.txt.
            var upload = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes("inventory")), "file", "inventory.txt" } };
            AssertDone("GSuite/UploadFile/52", upload);
            AssertDone("GSuite/ListFiles/52");

            AssertDone("GSuite/Reset/52");
            Assert.Equal("", StoredToken());
            // After Reset any operation starts over at consent.
            Assert.StartsWith(StandIn, Browser.GetAsync(App + "GSuite/SyncDevices/52").Result.Headers.Location.AbsoluteUri);
        }

        [Fact]
        public void GoogleSignInSignsInTheUserOfAValidIdTokenOnly()
        {
            // The server mints an ID token with these claims; aud is the app's Google client ID.
            string token = StandInCall("_test/idtoken", "{\"aud\":\"census-sample.apps.googleusercontent.com\",\"email\":\"gina@north.example\",\"sub\":\"g-1\",\"given_name\":\"Gina\",\"family_name\":\"Green\"}");
            var form = new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("credential", token) });
            // A valid token redirects to logon.asp with LogonType=3, the URL-encoded e-mail as
            // user name, ValidUser=1 and a signature.
            Assert.StartsWith("/connect/logon.asp?LogonType=3&UserName=gina%40north.example&ValidUser=1&Sig=", Browser.PostAsync(App + "GSuite/GetLogonInfo", form).Result.Headers.Location.OriginalString);
            // The signed-in user now exists in the licence database as a member of group 3.
            Assert.Equal(3, Convert.ToInt32(CyneZoTests.TestDb.Open("CensusLic", VNDataStore.DataStoreType.cenLicenses)
                .ExecuteScalar("SELECT m.[nGroupID] FROM [tblUsers] u JOIN [tblUserGroupMembers] m ON m.[nUserID]=u.[nID] WHERE u.[tName]='gina@north.example'")));

            string other = StandInCall("_test/idtoken", "{\"aud\":\"another-app\",\"email\":\"otto@north.example\",\"sub\":\"g-2\"}");
            form = new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("credential", other) });
            // A token for another audience is refused: the redirect carries no user at all.
            Assert.Equal("/connect/logon.asp?", Browser.PostAsync(App + "GSuite/GetLogonInfo", form).Result.Headers.Location.OriginalString);
        }

        [Fact]
        public void PendingGoogleActionsRunWhenTheServicesClientCallsTheApp()
        {
            Browser.GetAsync(Consent("GSuite/SyncOUs/52")).Wait();
            AssertDone("GSuite/SyncDevices/52");
            // A pending Disable action marked straight on the imported asset.
            _assets.ExecuteNonQuery("UPDATE [tblDts] SET [tToDoActions]='Disable' WHERE [tExternalID]='dev-1001'");
            // Without a signed-in user the endpoint sends the caller to sign-in, and the device
            // stays ACTIVE.
            ServiceCensusCoreHttpTests.AssertSentToSignIn(Browser.GetAsync(App + "GSuite/ExecutePendingActions").Result);
            Assert.Equal("ACTIVE", (string)Device("dev-1001")["status"]);

            MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
            // Called through VIZORWebAPIClient with an admin session, the pending action runs and
            // the device becomes DISABLED.
            new VIZORWebAPIClient(session, "").ExecutePendingActions(VIZORWebAPIClient.Service.GoogleWorkpace);
            session.CloseSession();
            Assert.Equal("DISABLED", (string)Device("dev-1001")["status"]);
        }
    }
}
