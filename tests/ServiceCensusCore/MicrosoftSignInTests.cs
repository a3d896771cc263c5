/*
 * Tests the app's MSAuth and Oauth2Mail endpoints against a local Microsoft identity server whose
 * base URL is AZURE_AUTHORITY_HOST. The endpoints cover sign-in through GetIdentity with a
 * form_post ID token, tampered and replayed tokens, mail consent for integrations 62 and 79, and
 * Graph token setup for integration 54. Every Browser() call makes a new client with its own
 * cookie container and no automatic redirects. State the app keeps per visitor, such as the nonce
 * or a pending consent, therefore belongs to one client, and a second Browser() acts as a
 * different visitor. SignInAs tells the server which user to sign in next. Dispose returns the
 * server to its seed, deletes licence users above nID 4 and sets setting 9 back to 'Yes'.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CyneZo;
using MqCenCore;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Census.Tests.ServiceCensusCoreTests
{
    /// <summary>
    /// Azure AD sign-in, the mail consent and the Graph and sync calls of the app as
    /// scripts/start-connect.sh serves it, against the Microsoft stand-in (scripts/microsoft.sh,
    /// reached at AZURE_AUTHORITY_HOST): the sample's integrations 59 (sign-in), 62 (mail) and 54;
    /// a Google mailbox's consent (79) against the Google stand-in (CENSUS_GOOGLE_URL).
    /// </summary>
    public class MicrosoftSignInTests : IDisposable
    {
        private const string App = "http://127.0.0.1:8080/connect/";
        /// <summary>
        /// Paths are appended directly, so the value must end in a slash.
        /// </summary>
        private static readonly string StandIn = Environment.GetEnvironmentVariable("AZURE_AUTHORITY_HOST");
        private readonly VNDataStore _licences = CyneZoTests.TestDb.Open("CensusLic", VNDataStore.DataStoreType.cenLicenses);
        private readonly VNDataStore _config = CyneZoTests.TestDb.Open("CensusConfig", VNDataStore.DataStoreType.cenDef);

        public void Dispose()
        {
            _licences.ExecuteNonQuery("DELETE FROM [tblUsers] WHERE [nID]>4");
            _licences.ExecuteNonQuery("UPDATE [tblSettings] SET [tValue]='Yes' WHERE [nID]=9");
            // null reseeds the server, so the next test signs in the sample's user again.
            SignInAs(null);
        }

        /// <summary>The stand-in's user from now on (null: the sample's).</summary>
        private static void SignInAs(JObject user)
        {
            using (var client = new WebClient())
            {
                // null posts db/microsoft.json to _test/seed; a user object posts its JSON to
                // _test/signin.
                client.UploadString(StandIn + "_test/" + (user == null ? "seed" : "signin"),
                    user?.ToString() ?? System.IO.File.ReadAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(MicrosoftSignInTests).Assembly.Location), "../../../db/microsoft.json")));
            }
        }

        private static HttpClient Browser()
        {
            // A new cookie container per client, so no cookie passes from one simulated browser to
            // another.
            return new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() });
        }

        /// <summary>The stand-in's form_post page, posted where it says.</summary>
        private static HttpResponseMessage PostForm(HttpClient browser, string page)
        {
            // Takes every name/value attribute pair, with name written before value, and
            // HTML-decodes the values; ToDictionary throws if a name appears twice.
            var fields = Regex.Matches(page, "name=\"([^\"]+)\" value=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            // The form's action, decoded so that "&amp;" in the URL becomes "&".
            string action = WebUtility.HtmlDecode(Regex.Match(page, "action=\"([^\"]+)\"").Groups[1].Value);
            return browser.PostAsync(action, new FormUrlEncodedContent(fields)).Result;
        }

        /// <summary>GetIdentity without a sign-in, to the stand-in and back: where the app sends the browser at the end.</summary>
        private static string SignIn(HttpClient browser)
        {
            // Not yet signed in, the app answers 302 to the tenant's authorize endpoint with
            // client_id census-signin.
            HttpResponseMessage challenge = browser.GetAsync(App + "MSAuth/GetIdentity").Result;
            Assert.Equal(HttpStatusCode.Found, challenge.StatusCode);
            Assert.StartsWith(StandIn + "5a1c0f3e-1d2b-4c3d-8e4f-000000000001/oauth2/v2.0/authorize?client_id=census-signin", challenge.Headers.Location.AbsoluteUri);
            // Loads the server's auto-post page and posts its form the way a browser script would.
            HttpResponseMessage signedIn = PostForm(browser, browser.GetAsync(challenge.Headers.Location).Result.Content.ReadAsStringAsync().Result);
            Assert.Equal(App + "MSAuth/GetIdentity", signedIn.Headers.Location?.AbsoluteUri);
            // The second GetIdentity, now signed in, redirects to the logon page; OriginalString
            // because that address is relative.
            return browser.GetAsync(App + "MSAuth/GetIdentity").Result.Headers.Location.OriginalString;
        }

        /// <summary>The logon's signature as the logon page checks it: of the browser's address and the time it names.</summary>
        private static void AssertSigned(string location)
        {
            // Sig is cut between "&Sig=" and the next "&", URL-decoded and split on '.', giving
            // the 12-digit time (yyyyMMddHHmm) and the hex MAC.
            string[] sig = WebUtility.UrlDecode(Regex.Match(location, "&Sig=([^&]+)&").Groups[1].Value).Split('.');
            // The key is the AuthenticationCode value of the app's session file.
            string key = Regex.Match(System.IO.File.ReadAllText("/usr/share/PelsaVik/Census/CenSession.txt"), "AuthenticationCode=(\\w+)").Groups[1].Value;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                Assert.Equal(BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes("127.0.0.1|" + sig[0] + "||0"))).Replace("-", "").ToLowerInvariant(), sig[1]);
            }
            // The signed time, in UTC, must fall within the last two minutes.
            Assert.InRange(DateTime.ParseExact(sig[0], "yyyyMMddHHmm", null), DateTime.UtcNow.AddMinutes(-2), DateTime.UtcNow);
        }

        [Fact]
        public void AzureSignInEndsOnTheLogonPageWithTheSignedUserANewOneWhenTheSettingAllows()
        {
            // IsEnabled answers with plain text.
            Assert.Equal("True", Browser().GetStringAsync(App + "MSAuth/IsEnabled").Result);
            string logon = SignIn(Browser());
            Assert.StartsWith("/connect/logon.asp?LogonType=3&UserName=ann&ValidUser=1&Sig=", logon);
            AssertSigned(logon);

            SignInAs(new JObject { ["name"] = "Nina New", ["preferred_username"] = "nina", ["unique_name"] = "nina", ["email"] = "nina@census.example" });
            Assert.Contains("UserName=nina&ValidUser=1&", SignIn(Browser()));
            // A user unknown until now was created and enabled.
            Assert.NotNull(_licences.ExecuteScalar("SELECT [nID] FROM [tblUsers] WHERE [tName]='nina' AND [fEnabled]=1"));

            // With setting 9 set to 'No', an unknown user is not created, and the redirect carries
            // no user.
            _licences.ExecuteNonQuery("UPDATE [tblSettings] SET [tValue]='No' WHERE [nID]=9");
            SignInAs(new JObject { ["name"] = "Otto Other", ["preferred_username"] = "otto", ["unique_name"] = "otto" });
            Assert.Equal("/connect/logon.asp?", SignIn(Browser()));
            Assert.Null(_licences.ExecuteScalar("SELECT [nID] FROM [tblUsers] WHERE [tName]='otto'"));
        }

        [Fact]
        public void AnIdTokenIsTakenOnlyWithItsSignatureStateAndNonceOnce()
        {
            HttpClient browser = Browser();
            HttpResponseMessage challenge = browser.GetAsync(App + "MSAuth/GetIdentity").Result;
            string page = browser.GetAsync(challenge.Headers.Location).Result.Content.ReadAsStringAsync().Result;
            // The ID token from the hidden field of the server's page.
            string token = Regex.Match(page, "name=\"id_token\" value=\"([^\"]+)\"").Groups[1].Value;
            string[] parts = token.Split('.');
            // The header and signature stay, but the payload now claims admin, so the signature no
            // longer matches and the app answers 500.
            string forged = parts[0] + "." + Base64Url("{\"aud\":\"census-signin\",\"preferred_username\":\"admin\",\"name\":\"admin\"}") + "." + parts[2];
            Assert.Equal(HttpStatusCode.InternalServerError, PostForm(browser, page.Replace(token, forged)).StatusCode);
            string state = Regex.Match(page, "name=\"state\" value=\"([^\"]+)\"").Groups[1].Value;
            // A state changed by a leading "x" is refused with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, PostForm(browser, page.Replace(state, "x" + state)).StatusCode);
            // Without the browser's nonce (another browser, or the token posted again) the app asks the authority anew.
            Assert.StartsWith(StandIn, PostForm(Browser(), page).Headers.Location.AbsoluteUri);
            // The browser that started the sign-in has its nonce, so the token is taken once and
            // it goes back to GetIdentity.
            Assert.Equal(App + "MSAuth/GetIdentity", PostForm(browser, page).Headers.Location.AbsoluteUri);
            // The same page posted again no longer finds the nonce, so the app asks the authority
            // anew.
            Assert.StartsWith(StandIn, PostForm(browser, page).Headers.Location.AbsoluteUri);

            // The server now answers sign-in with access_denied.
            SignInAs(new JObject { ["error"] = "access_denied" });
            // The authorize address comes from a fresh client's challenge, but the page is fetched
            // and posted with the first browser.
            page = browser.GetAsync(Browser().GetAsync(App + "MSAuth/GetIdentity").Result.Headers.Location).Result.Content.ReadAsStringAsync().Result;
            Assert.Equal(HttpStatusCode.InternalServerError, PostForm(browser, page).StatusCode);
        }

        private static string Base64Url(string text)
        {
            // Base64url: padding dropped, '+' becomes '-' and '/' becomes '_'; "ab" encodes to
            // "YWI=" and ends up as "YWI".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void MailConsentOfEachSourceTypeKeepsTheAccessAndRefreshTokensOnTheIntegration()
        {
            HttpClient browser = Browser();
            // Integration 62 starts consent at the tenant's authorize endpoint with client_id
            // census-mail.
            Uri consent = browser.GetAsync(App + "MSAuth/Mail/62").Result.Headers.Location;
            Assert.StartsWith(StandIn + "5a1c0f3e-1d2b-4c3d-8e4f-000000000001/oauth2/v2.0/authorize?client_id=census-mail&", consent.AbsoluteUri);
            // The server redirects back to mail_step2 with a code.
            Uri back = browser.GetAsync(consent).Result.Headers.Location;
            Assert.StartsWith(App + "MSAuth/mail_step2/?code=", back.AbsoluteUri);
            // Only the browser that asked has its answer taken.
            Assert.Equal("/connect/AzureAD/NotEnabled.htm", Browser().GetAsync(back).Result.Headers.Location.OriginalString);
            // The asking browser's exchange succeeds and stores the tokens on row 62.
            Assert.Equal("/connect/Success.html", browser.GetAsync(back).Result.Headers.Location.OriginalString);
            var row = _config.ExecuteQuery("SELECT [tAccessToken],[tRefreshToken],[dExpirationDate] FROM [tblDts] WHERE [nID]=62").Tables[0].Rows[0];
            Assert.NotEmpty(row[0].ToString());
            Assert.NotEmpty(row[1].ToString());
            // The expiry lies more than 50 minutes ahead.
            Assert.True((DateTime)row[2] > DateTime.Now.AddMinutes(50));
            // The code was used: a second exchange is refused.
            Assert.Equal("/connect/AzureAD/NotEnabled.htm", browser.GetAsync(back).Result.Headers.Location.OriginalString);

            // A mailbox's own consent (Oauth2Mail), in its first phase and in its second on a request
            // of its own, asks by the mailbox's source type for the integration of its ID: the help
            // desk's Office 365 mailbox (62) as above.
            Uri mailbox = browser.GetAsync(App + "Oauth2Mail/Phase1/62").Result.Headers.Location;
            Assert.StartsWith(StandIn + "5a1c0f3e-1d2b-4c3d-8e4f-000000000001/oauth2/v2.0/authorize?client_id=census-mail&", mailbox.AbsoluteUri);
            // The state begins with the mailbox ID and a dot.
            Assert.Contains("&state=62.", mailbox.AbsoluteUri);
            // Phase 2 redirects to consent; that answer redirects to the callback, and the
            // callback redirects to Success.html.
            mailbox = browser.GetAsync(App + "Oauth2Mail/Phase2/62").Result.Headers.Location;
            Assert.Equal("/connect/Success.html", browser.GetAsync(browser.GetAsync(mailbox).Result.Headers.Location).Result.Headers.Location.OriginalString);
            // The new consent stored a different access token than the first one.
            Assert.NotEqual(row[0], _config.ExecuteScalar("SELECT [tAccessToken] FROM [tblDts] WHERE [nID]=62"));

            // The office's Google mailbox (79), at the Google stand-in's consent and token endpoints.
            try
            {
                mailbox = browser.GetAsync(App + "Oauth2Mail/Phase1/79").Result.Headers.Location;
                // Mailbox 79's source type leads to the Google server's consent with the Google
                // client ID.
                Assert.StartsWith(Environment.GetEnvironmentVariable("CENSUS_GOOGLE_URL") + "o/oauth2/v2/auth?client_id=census-sample.apps.googleusercontent.com&", mailbox.AbsoluteUri);
                back = browser.GetAsync(mailbox).Result.Headers.Location;
                Assert.StartsWith(App + "GSuite/mail_step2/?code=", back.AbsoluteUri);
                Assert.Equal("/connect/GSuite/NotEnabled.htm", Browser().GetAsync(back).Result.Headers.Location.OriginalString);
                Assert.Equal("/connect/Success.html", browser.GetAsync(back).Result.Headers.Location.OriginalString);
                row = _config.ExecuteQuery("SELECT [tAccessToken],[tRefreshToken] FROM [tblDts] WHERE [nID]=79").Tables[0].Rows[0];
                // The Google prefixes show that the Google token endpoint issued both tokens.
                Assert.StartsWith("ya29.", row[0].ToString());
                Assert.StartsWith("1//0", row[1].ToString());
                // The code has been used, so the exchange is refused.
                Assert.Equal("/connect/GSuite/NotEnabled.htm", browser.GetAsync(back).Result.Headers.Location.OriginalString);
            }
            finally
            {
                // In finally, so row 79's access token is cleared and its refresh token set back
                // to the sample value even when an assert fails.
                _config.ExecuteNonQuery("UPDATE [tblDts] SET [tAccessToken]=NULL,[tRefreshToken]='sample-google-refresh-token' WHERE [nID]=79");
            }
        }

        [Fact]
        public void GraphTokenSetupKeepsItsTokenAndExpiry()
        {
            // Setup redirects to /connect/PM/manage when done.
            Assert.Equal("/connect/PM/manage", Browser().GetAsync(App + "MSAuth/SetupAuthentication/54").Result.Headers.Location.OriginalString);
            var row = _config.ExecuteQuery("SELECT [mConfiguration],[dExpirationDate] FROM [tblDts] WHERE [nID]=54").Tables[0].Rows[0];
            // mConfiguration becomes exactly 64 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{64}$", row[0].ToString());
            Assert.True((DateTime)row[1] > DateTime.Now.AddMinutes(50));
        }
    }
}
