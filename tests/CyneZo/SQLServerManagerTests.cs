/*
 * Checks SQLServerManager.InitializeForVZ. With a wrong server password it fails and reports that
 * the master database could not be reached. With the right one it succeeds and sets up the
 * censusapplication logon, which can then connect to the definition store and read
 * tblNextObjectID.
 */
using CyneZo;
using Xunit;

namespace Census.Tests.CyneZoTests
{
    public class SQLServerManagerTests
    {
        [Fact]
        public void ProvisioningCreatesTheApplicationLogon()
        {
            var manager = new SQLServerManager(TestDb.Server);
            Assert.False(manager.InitializeForVZ("census", "wrong", out string msg));
            Assert.Contains("Cannot connect to the master database", msg);

            Assert.True(manager.InitializeForVZ("census", "census", out msg));
            var info = TestDb.Info("CensusDef", VNDataStore.DataStoreType.cenDef);
            info.Username = "censusapplication";
            info.Password = "<PASSWORD>";
            var asApplication = new VNDataStore(info);
            Assert.True(asApplication.TestConnection());
            // WHERE 1=0 reads no rows, so this only shows that the logon may select from the
            // table.
            Assert.Equal(0, (int)asApplication.ExecuteScalar("SELECT COUNT(*) FROM [tblNextObjectID] WHERE 1=0"));
        }
    }
}
