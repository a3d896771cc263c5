/*
 * Drives the dashboard web app with real HTTP requests. Helpers build clients that sign in with
 * basic credentials or act as the configured default user. They post form fields to the
 * Dashboard.asmx web methods, flatten the XML answers to Field=Value text, and read or send back
 * the layout cookie by hand. The tests save each user's widget layout, then check the rendered
 * pages, the widget library, provider data, view redirects, the session and warm-up pages, and the
 * cookie-based XML preferences. Layouts persist between requests, so each test that depends on one
 * sets it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Census.Tests.DashEndpointTests
{
    /// <summary>
    /// The dashboard web app over HTTP, served by scripts/test.sh as scripts/start-dashboard.sh
    /// serves it (Census preferences, port 8081; a copy with the XML preferences on 8082).
    /// Requests without credentials act as the app's configured user, ann.
    /// </summary>
    public class DashEndpointHttpTests
    {
        private static HttpClient Client(string user = null, int port = 8081)
        {
            // Automatic redirects are off so a test can read a redirect's Location header. Each
            // client gets its own cookie container, so clients never share a session.
            var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
            {
                BaseAddress = new Uri("http://127.0.0.1:" + port + "/")
            };
            if (user != null)
            {
                // The password is the user name repeated, for example admin:admin.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + user)));
            }
            return client;
        }

        private static string Call(HttpClient client, string method, params string[] args)
        {
            // args are name, value pairs: Call(c, "M", "a", "1", "b", "2") posts a=1&b=2, and an
            // odd trailing argument is dropped.
            var form = new FormUrlEncodedContent(Enumerable.Range(0, args.Length / 2).Select(i => new KeyValuePair<string, string>(args[2 * i], args[2 * i + 1])));
            HttpResponseMessage response = client.PostAsync("Dashboard.asmx/" + method, form).Result;
            string body = response.Content.ReadAsStringAsync().Result;
            // A failing status fails the test, with the response body as the message.
            Assert.True(response.IsSuccessStatusCode, body);
            return body;
        }

        private static string Items(string xml)
        {
            // Each Item element becomes Field=Value, and the items are joined by spaces. An item
            // with an empty Field gives =3.
            return string.Join(" ", XElement.Parse(xml).Elements("Item").Select(i => (string)i.Element("Field") + "=" + (string)i.Element("Value")));
        }

        private static string Get(HttpClient client, string url)
        {
            return client.GetStringAsync(url).Result;
        }

        private static string LayoutCookie(HttpResponseMessage response)
        {
            // Keeps only the name=value part of the layout's Set-Cookie header, dropping the
            // attributes after the first semicolon.
            return response.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("MqDashBoardXMLSettingsString=")).Split(';')[0];
        }

        private static string WithCookie(HttpClient client, string url, string cookie)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // The cookie goes in as a raw header, because the client used with it has cookie
            // handling turned off.
            request.Headers.Add("Cookie", cookie);
            return client.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void TheDashboardShowsTheSavedLayoutOfEachUser()
        {
            HttpClient ann = Client(), admin = Client("admin");
            // Places widget 17 in column 1, widget 1 in column 2 and widget 15 in column 3. The
            // assertion below expects their captions in that column order.
            Call(ann, "UpdateWidgetLocations", "SettingsString", "column1=17&column2=1&column3=15");
            Call(admin, "UpdateWidgetLocations", "SettingsString", "column1=&column2=18&column3=");
            string page = Get(ann, "DashBoard.aspx");
            Assert.True(page.IndexOf("Assets on loan") < page.IndexOf("Assets by status") && page.IndexOf("Assets by status") < page.IndexOf("Laptops"));
            Assert.Contains("'GetPercentage', { Provider: 'Census', TotalProjectName: 'VIEWID1', TotalQueryID: '0'", page);
            // The caption missing from the default user's page appears on admin's page, so each
            // user sees only their own saved layout.
            Assert.DoesNotContain("Assets by type", page);
            Assert.Contains("Assets by type", Get(admin, "DashBoard.aspx"));

            // A postback (the page's form sent back) draws them again.
            string viewState = System.Text.RegularExpressions.Regex.Match(page, "name=\"__VIEWSTATE\" id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
            string postBack = ann.PostAsync("DashBoard.aspx", new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("__VIEWSTATE", viewState) })).Result.Content.ReadAsStringAsync().Result;
            Assert.Contains("Assets on loan", postBack);
        }

        [Fact]
        public void WidgetsAreAddedAndRemovedFromTheLibrary()
        {
            HttpClient ann = Client();
            Call(ann, "UpdateWidgetLocations", "SettingsString", "column1=1&column2=15&column3=");
            // AddWidgetIDs and RemoveWidgetIDs are comma-separated lists: 18 and 19 are added and
            // 15 is removed.
            Call(ann, "UpdateWidgets", "AddWidgetIDs", "18,19", "RemoveWidgetIDs", "15");
            string library = Get(ann, "WidgetLibrary.aspx");
            // Each library button's class shows the widget's state: 1 is disabled, 15 can be
            // installed and 18 can be uninstalled.
            Assert.Contains("id=\"ControlWidget1\" class=\"libWidgetButtonDisabled\"", library);
            Assert.Contains("id=\"ControlWidget15\" class=\"libWidgetButtonInstall\"", library);
            Assert.Contains("id=\"ControlWidget18\" class=\"libWidgetButtonUninstall\"", library);
            Assert.DoesNotContain("Users by location", library);
            string page = Get(ann, "DashBoard.aspx");
            Assert.Contains("Assets by type", page);
            Assert.DoesNotContain("Laptops", page);
        }

        [Fact]
        public void WidgetDataComesFromTheCensusAndSqlProviders()
        {
            // The Census provider's answers are checked through its class (DashBoardTests); here
            // one call shows the web method reaches it with the request's session.
            HttpClient ann = Client();
            Assert.Equal("Laptop=3 Projector=1 Tablet=3", Items(Call(ann, "GetCountGroupBy", "Provider", "Census", "ProjectName", "IT Assets", "QueryID", "0", "GroupByFieldID", "4")));

            // A single count comes back as one item with an empty Field.
            Assert.Equal("=3", Items(Call(ann, "GetCount", "Provider", "SQL", "ProjectName", "IT Assets", "QueryID", "2")));
            // The answer is the subset query's count as a whole percentage of the total query's
            // count.
            Assert.Equal("=23", Items(Call(ann, "GetPercentage", "Provider", "SQL", "TotalProjectName", "IT Assets", "TotalQueryID", "1", "SubsetProjectName", "IT Assets", "SubsetQueryID", "2")));
            Assert.Equal("In Repair=1 In Stock=1 In Use=3 Retired=1", Items(Call(ann, "GetCountGroupBy", "Provider", "SQL", "ProjectName", "IT Assets", "QueryID", "3", "GroupByFieldID", "0")));
            // With a limit of 2, only the two largest groups are returned, largest first. With
            // ShowOtherColumn true, the remaining 1 + 1 are summed into Other=2.
            Assert.Equal("In Use=3 In Repair=1", Items(Call(ann, "GetCountGroupByTop", "Provider", "SQL", "ProjectName", "IT Assets", "QueryID", "3", "GroupByFieldID", "0", "TopRecordsLimit", "2", "ShowOtherColumn", "false")));
            Assert.Equal("In Use=3 In Repair=1 Other=2", Items(Call(ann, "GetCountGroupByTop", "Provider", "SQL", "ProjectName", "IT Assets", "QueryID", "3", "GroupByFieldID", "0", "TopRecordsLimit", "2", "ShowOtherColumn", "true")));
        }

        [Fact]
        public void ViewsRedirectToTheirURLAndOthersAreNotFound()
        {
            HttpClient ann = Client();
            // ViewID 1 redirects to its URL with the QueryID appended. The Location header can be
            // read because the client does not follow redirects.
            Assert.Equal("/connect/view/Assets?QueryID=2", ann.GetAsync("viewredirect.aspx?ViewID=1&QueryID=2").Result.Headers.Location.OriginalString);
            // An empty ID, a non-numeric one, and IDs with no view all answer 404.
            foreach (string view in new[] { "", "abc", "2", "99" })
            {
                Assert.Equal(HttpStatusCode.NotFound, ann.GetAsync("viewredirect.aspx?ViewID=" + view).Result.StatusCode);
            }
        }

        [Fact]
        public void KillSessionWarmUpAndTheXmlPreferencesAnswer()
        {
            Assert.Contains("The session is closed.", Get(Client(), "KillSession.aspx"));
            Assert.Equal(HttpStatusCode.OK, Client().GetAsync("WarmUp.aspx").Result.StatusCode);

            // The XML preferences keep the layout in a cookie (sent back by hand: its value has
            // commas), starting from the default layout.
            var xml = new HttpClient(new HttpClientHandler { UseCookies = false }) { BaseAddress = new Uri("http://127.0.0.1:8082/") };
            string cookie = LayoutCookie(xml.GetAsync("DashBoard.aspx").Result);
            // With no cookie, the default layout is written: widget 1 in column 1, widgets 15 and
            // 17 in column 2, and column 3 empty.
            Assert.Equal("MqDashBoardXMLSettingsString=column1=1&column2=15,17&column3=", cookie);
            Assert.Contains("'GetCount', { Provider: 'Census', ProjectName: 'VIEWID1', QueryID: '1' }", WithCookie(xml, "DashBoard.aspx", cookie));
            var move = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("SettingsString", "column1=17") });
            // Posting a new layout answers with an updated cookie, which the next page request
            // carries. Only column 1 is sent, and Laptops then no longer appears.
            cookie = LayoutCookie(xml.SendAsync(new HttpRequestMessage(HttpMethod.Post, "Dashboard.asmx/UpdateWidgetLocations") { Content = move }).Result);
            string page = WithCookie(xml, "DashBoard.aspx", cookie);
            Assert.Contains("Assets on loan", page);
            Assert.DoesNotContain("Laptops", page);
        }
    }
}
