/*
 * Checks IDGenerator's counters. Each table name has its own sequence in tblNextID, Add seeds a
 * counter, and extra counter rows are consumed in order. Saved queries use a separate counter, and
 * the NextMax mechanism derives an ID from a filtered maximum. The last part hides a project's
 * counter table to show that a failed read yields no ID and no record. Counters made for the
 * test's table names are deleted in finally.
 */
using CyneZo;
using Xunit;

namespace Census.Tests.CyneZoTests
{
    public class IDGeneratorTests
    {
        [Fact]
        public void EachTableHasItsOwnCounter()
        {
            VNDataStore def = TestDb.Open("CensusDef", VNDataStore.DataStoreType.cenDef);
            string assets = TestDb.NewTableName("tblA"), users = TestDb.NewTableName("tblU");
            try
            {
                // A name with no counter starts at 1, and the asset and user counters advance
                // independently.
                Assert.Equal(1, IDGenerator.GetNextID(assets, def));
                Assert.Equal(2, IDGenerator.GetNextID(assets, def));
                Assert.Equal(1, IDGenerator.GetNextID(users, def));
                Assert.Equal(3, IDGenerator.GetNextID(assets, def));
                Assert.Equal(2, IDGenerator.GetNextID(users, def));

                // Add starts a counter at 10000 and leaves an existing one alone.
                string orders = TestDb.NewTableName("tblO");
                def.ExecuteNonQuery("CREATE TABLE [" + orders + "] ([nID] [int] NOT NULL)");
                // The second Add leaves the counter as it is, so the first ID handed out is still
                // 10000.
                IDGenerator.Add(orders, def);
                IDGenerator.Add(orders, def);
                Assert.Equal(10000, IDGenerator.GetNextID(orders, def));
                Assert.Equal(10001, IDGenerator.GetNextID(orders, def));
                def.ExecuteNonQuery("DROP TABLE [" + orders + "]");
                def.ExecuteNonQuery("DELETE FROM [tblNextID] WHERE [tName]='" + orders + "'");

                // Two rows for one counter: the lower one is handed out and removed.
                def.ExecuteNonQuery("INSERT INTO [tblNextID] ([tName],[nID]) VALUES ('" + users + "',7)");
                // users had reached 2, so 3 comes first and the extra row holding 7 comes after
                // it.
                Assert.Equal(3, IDGenerator.GetNextID(users, def));
                Assert.Equal(7, IDGenerator.GetNextID(users, def));

                // Saved queries count in tblNextObjectID; NextMax takes the maximum plus one.
                int query = IDGenerator.GetNextID("tblSystemCustomQueries", def);
                Assert.Equal(query + 1, IDGenerator.GetNextID("tblSystemCustomQueries", def));
                var filter = new SQLStatementBuilder();
                filter.AddEqualCondition("tName", assets);
                var nextMax = new IDGeneratorParams
                {
                    NewIDMechanism = IDGeneratorParams.cenNewIDMechanism.cenGetNewID_NextMax,
                    IDsTableName = "tblNextID", IDsFieldName = "nID", IDsFilterWhere = filter
                };
                // assets handed out 1 to 3, so its counter row holds 4. NextMax adds one to the
                // largest nID matching the filter, which gives 5.
                Assert.Equal(5, IDGenerator.GetNextID(nextMax, def));

                // Counters that cannot be read give no ID, and no record is made with ID 0.
                MqCenCore.MqCensusSessionCore session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
                MqCenCore.VNProject project = session.Projects.Get(15);
                VNDataStore projectDef = project.DataStore(VNDataStore.DataStoreType.cenDef);
                // Renaming tblNextID makes the counter unreadable for this project only. The
                // rename is undone in finally before the session closes.
                projectDef.ExecuteNonQuery("RENAME TABLE [tblNextID] TO [tblNextIDAway]");
                try
                {
                    // Create returns 0, and the data store holds no row with nID 0.
                    Assert.Equal(0, project.Records.Create(project.FieldValuesToSave()));
                    Assert.Null(project.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteScalar("SELECT [nID] FROM [tblDts] WHERE [nID]=0"));
                }
                finally
                {
                    projectDef.ExecuteNonQuery("RENAME TABLE [tblNextIDAway] TO [tblNextID]");
                    session.CloseSession();
                }
            }
            finally
            {
                def.ExecuteNonQuery("DELETE FROM [tblNextID] WHERE [tName] IN ('" + assets + "','" + users + "')");
            }
        }
    }
}
