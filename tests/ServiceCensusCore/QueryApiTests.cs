using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using CyneZo;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Census.Tests.ServiceCensusCoreTests
{
    /// <summary>
    /// The saved-query API (vzqry/{project}/{action}/{id}) of the app as scripts/start-connect.sh
    /// serves it, acting as ann, on the IT Assets project and its Assets view (1). Each test puts
    /// the project's queries back as the sample has them.
    /// </summary>
    public class QueryApiTests : IDisposable
    {
        private static readonly HttpClient App = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/connect/vzqry/IT%20Assets/") };
        private readonly VNDataStore _assets = CyneZoTests.TestDb.Open("CensusAssets", VNDataStore.DataStoreType.cenDef);
        private readonly VNDataStore _licences = CyneZoTests.TestDb.Open("CensusLic", VNDataStore.DataStoreType.cenLicenses);

        public void Dispose()
        {
            _assets.ExecuteNonQuery("DELETE FROM [tblSystemCustomQueries] WHERE [nID] BETWEEN 4 AND 94");
            _assets.ExecuteNonQuery("UPDATE [tblSystemCustomQueries] SET [tName]=CASE [nID] WHEN 1 THEN 'Laptops' WHEN 2 THEN 'InRepair' ELSE 'OnLoan' END,"
                + "[tCaption]=CASE [nID] WHEN 1 THEN 'All laptops' WHEN 2 THEN 'Assets in repair' ELSE 'Assets on loan' END,"
                + "[nOwnerID]=CASE [nID] WHEN 3 THEN 2 ELSE -1 END,[nDefaultSortID]=NULL,[nDefaultLayoutID]=NULL,"
                + "[tWhere]=CASE [nID] WHEN 1 THEN '[nAssetType]=101' WHEN 2 THEN '[nStatus]=3' ELSE '[fLoaned]=1' END WHERE [nID] BETWEEN 1 AND 3");
            _assets.ExecuteNonQuery("DELETE FROM [tblSystemObjectSecurity]");
            _assets.ExecuteNonQuery("INSERT INTO [tblSystemObjectSecurity] ([nObjectType],[nObjectID],[tGroup],[nFeature],[nAccess]) VALUES (1,1,'Teachers',1,1)");
            _licences.ExecuteNonQuery("DELETE FROM [tblWebViewQueries]");
            _licences.ExecuteNonQuery("INSERT INTO [tblWebViewQueries] ([nViewID],[nQueryID]) VALUES (1,1),(1,2)");
        }

        /// <summary>An action's answer (Result and Data); a body is sent as JSON.</summary>
        private static JObject Call(string action, object body = null)
        {
            HttpResponseMessage response = body == null ? App.GetAsync(action).Result
                : App.PostAsync(action, new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        private static string Data(string action, object body = null)
        {
            JObject answer = Call(action, body);
            Assert.True((bool)answer["Result"], action + ": " + answer);
            return (string)answer["Data"];
        }

        /// <summary>The names of the view's queries, and whether each is everyone's.</summary>
        private static string ViewQueries()
        {
            return string.Join(",", ((JArray)JArray.Parse(Data("GetAll/1"))).Select(q => q["Name"] + ((bool)q["IsGlobal"] ? "" : "*")));
        }

        [Fact]
        public void AUsersQueriesAreAddedToAViewChangedCopiedRenamedRemovedAndDeleted()
        {
            Assert.Equal("All laptops,Assets in repair", ViewQueries());

            // A new query of ann's on the laptops' conditions, offered in the view.
            string id = Data("Add/1", new { Name = "Dell laptops", Conditions = new[] { new { SQL = "[tManufacturer]='Dell'" } }, ViewID = 1 });
            JObject dell = JObject.Parse(Data("Get/" + id));
            Assert.Equal("Dell laptops|False|([nAssetType]=101) AND ([tManufacturer]='Dell')|False", string.Join("|", dell["Name"], dell["IsGlobal"], dell["ConditionsStr"], dell["ConditionsCanBeModified"]));
            Assert.Equal("2", _assets.ExecuteScalar("SELECT [nOwnerID] FROM [tblSystemCustomQueries] WHERE [nID]=" + id).ToString());

            // Made everyone's with a sort; its compound conditions stay as they are. A simple
            // query's conditions are replaced.
            Assert.True((bool)Call("Update/" + id, new { IsGlobal = true, DefaultSort = 2, Conditions = new[] { new { SQL = "[nStatus]=1" } } })["Result"]);
            Assert.Equal("([nAssetType]=101) AND ([tManufacturer]='Dell')|2", _assets.ExecuteScalar("SELECT CONCAT([tWhere],'|',[nDefaultSortID]) FROM [tblSystemCustomQueries] WHERE [nID]=" + id));
            Assert.True((bool)Call("Update/3", new { Conditions = new[] { new { SQL = "[nStatus]=2" }, new { SQL = "[fLoaned]=1" } } })["Result"]);
            Assert.Equal("([nStatus]=2) AND ([fLoaned]=1)", (string)JObject.Parse(Data("Get/3"))["ConditionsStr"]);

            // A copy goes into the view under its own name; renaming keeps the ID.
            string copy = Data("Copy/" + id, new { Name = "Dell copy", ViewID = 1 });
            Assert.NotEqual(id, copy);
            Assert.Equal(id, Data("Rename/" + id, new { Name = "Dell" }));
            Assert.Equal("All laptops,Assets in repair,Dell,Dell copy", ViewQueries());

            // Removed from the view, a query stays; deleted (by a POST only), it is gone.
            Assert.True((bool)Call("Remove/2", new { ViewID = 1 })["Result"]);
            Assert.Equal(System.Net.HttpStatusCode.NotFound, App.GetAsync("Delete/" + copy).Result.StatusCode);
            Assert.True((bool)Call("Delete/" + copy, new { })["Result"]);
            Assert.Equal("All laptops,Dell", ViewQueries());
            Assert.Equal("Assets in repair", (string)JObject.Parse(Data("Get/2"))["Name"]);
            Assert.False((bool)Call("Delete/" + copy, new { })["Result"]);
            Assert.False((bool)Call("Get/" + copy)["Result"]);
        }

        [Fact]
        public void AGroupIsGrantedOrDeniedChangingAQueryAndTheEditorOffersTheFieldsToQueryBy()
        {
            Assert.True((bool)Call("RevokeAccess/1", new { Group = "Teachers" })["Result"]);
            Assert.True((bool)Call("GrantAccess/2", new { Group = "Teachers" })["Result"]);
            Assert.Equal("1:2,2:1", string.Join(",", _assets.ExecuteQuery("SELECT [nObjectID],[nAccess] FROM [tblSystemObjectSecurity] WHERE [tGroup]='Teachers' ORDER BY [nObjectID]")
                .Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0] + ":" + r[1])));

            JArray fields = JArray.Parse(Data("GetSQEFields/1"));
            Assert.Contains(fields, f => (string)f["field"] == "2" && (string)f["value"] == "Serial Number");
            Assert.False((bool)Call("GetSQEFields/9")["Result"]);
        }
    }
}
