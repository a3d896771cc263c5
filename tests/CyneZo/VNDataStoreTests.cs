/*
 * Checks VNDataStore's query helpers and how a store is opened. The first test fills a throwaway
 * table through builder inserts. It then reads the table back as scalars, ID lists, counts, a
 * joined string and rows, and shows what a failing query returns. The second test opens the
 * license store and describes it. It then registers a definition store for a random project number
 * in tblProjectDS and opens a store from that registered row.
 */
using CyneZo;
using System.Data;
using System.Linq;
using Xunit;

namespace Census.Tests.CyneZoTests
{
    public class VNDataStoreTests
    {
        [Fact]
        public void RunsQueriesScalarsNonQueriesIDsAndRows()
        {
            VNDataStore ds = TestDb.Open("CensusDef", VNDataStore.DataStoreType.cenDef);
            string table = TestDb.NewTableName("tblRun");
            ds.ExecuteNonQuery("CREATE TABLE [" + table + "] ([nID] [int] NOT NULL, [tName] [nvarchar] (50) NULL)");
            try
            {
                foreach (var row in new[] { (3, "Cat"), (1, "Ant"), (2, "Bee"), (4, "Bee") })
                {
                    var insert = new SQLStatementBuilder();
                    insert.Start_Insert(table);
                    insert.AddInsertField("nID", row.Item1);
                    insert.AddInsertField("tName", row.Item2);
                    insert.FinishInsert();
                    // FinishInsert completes the statement before it runs. ExecuteNonQuery returns
                    // the rows affected, one per insert.
                    Assert.Equal(1, ds.ExecuteNonQuery(insert));
                }

                Assert.Equal(4, (int)ds.ExecuteScalar("SELECT COUNT(*) FROM [" + table + "]"));
                // A copy of the structure is made once; a second, onto the table it made, fails.
                Assert.True(ds.CopyTableStructure(table, table + "c"));
                Assert.False(ds.CopyTableStructure(table, table + "c"));
                ds.ExecuteNonQuery("DROP TABLE [" + table + "c]");
                var sql = new SQLStatementBuilder();
                sql.Select("nID", table);
                sql.Sort("nID");
                // The IDs follow the builder's sort, not the insertion order 3, 1, 2, 4.
                Assert.Equal(new[] { 1, 2, 3, 4 }, ds.Execute_GetIDs(sql));
                Assert.Equal(4, ds.GetCount(sql.GetSQL()));

                var distinct = new SQLStatement("SELECT DISTINCT [tName]", "[" + table + "]", "", "");
                // GetCount counts the distinct names: Ant, Bee and Cat give 3, though the table
                // has four rows.
                Assert.Equal(3, ds.GetCount(distinct));
                // Each value is wrapped in the quote argument and joined with the separator, and
                // duplicates are kept.
                Assert.Equal("'Ant','Bee','Bee','Cat'", ds.ExecuteScalarList("SELECT [tName] FROM [" + table + "] ORDER BY [tName]", ",", "'"));

                var first = new SQLStatementBuilder();
                first.SelectAll(table, 1);
                first.AddEqualCondition("tName", "bee");
                first.Sort("nID", OrderDirection.Descending);
                // bee matches both Bee rows, and the descending sort with TOP 1 picks nID 4 over
                // 2.
                Assert.Equal(4, ds.GetRow(first).GetL("nID"));
                // SelectAll again drops the TOP 1 but keeps the condition, leaving the two Bee
                // rows.
                first.SelectAll(table);
                Assert.Equal(2, ds.ExecuteQuery_GetRows(first.GetSQL()).Count());
                // No matching row gives the -5555 sentinel.
                Assert.Equal(-5555, ds.Execute_GetID(new SQLStatement("SELECT [nID] FROM [" + table + "] WHERE [nID]=99")));

                // A failing query gives the empty result and keeps the server's message.
                Assert.Null(ds.ExecuteScalar("SELECT [nope] FROM [" + table + "]"));
                Assert.Contains("nope", ds.LastErrorMessage);
                // A failing ExecuteQuery returns a DataSet with no tables rather than throwing.
                Assert.Equal(0, ds.ExecuteQuery("SELECT [nope] FROM [" + table + "]", false).Tables.Count);
            }
            finally
            {
                ds.ExecuteNonQuery("DROP TABLE [" + table + "]");
            }
        }

        [Fact]
        public void OpensDescribesAndRegistersAStore()
        {
            VNDataStore lic = TestDb.Open("CensusLic", VNDataStore.DataStoreType.cenLicenses);
            Assert.True(lic.TestConnection());
            Assert.Equal("CensusLic", lic.DatabaseName);
            // A store's ID is its DataStoreType value.
            Assert.Equal((int)VNDataStore.DataStoreType.cenLicenses, lic.ID);
            Assert.Contains("tblProjectDS", lic.DataTables(), System.StringComparer.OrdinalIgnoreCase);
            Assert.NotEqual("", lic.Collation());
            DataStoreInfo described = lic.ToDSInfo();
            Assert.Equal("census", described.Username);
            Assert.False(described.WindowsAuthentication);

            // A store whose server cannot be reached fails its test.
            var bad = TestDb.Info("CensusLic", VNDataStore.DataStoreType.cenLicenses);
            bad.Password = "wrong";
            Assert.False(new VNDataStore(bad).TestConnection());

            int project = new System.Random().Next(100000, 999999);
            var def = TestDb.Info("CensusDef", VNDataStore.DataStoreType.cenDef);
            // Adding the same definition twice for one project leaves one row, and that row's
            // tSecurityAccess is internal.
            lic.Add(def, project, lic);
            lic.Add(def, project, lic);
            var rows = lic.ExecuteQuery("SELECT * FROM [tblProjectDS] WHERE [nProjectId]=" + project).Tables[0].Rows;
            Assert.Equal(1, rows.Count);
            Assert.Equal("internal", rows[0]["tSecurityAccess"]);

            // A registered row with "user:password" (the password encrypted with the product's
            // key) opens the store it names.
            lic.ExecuteNonQuery("UPDATE [tblProjectDS] SET [tSecurityAccess]='census:ejlDNw7CVN0+JpYgR9ri2alJrAd2kuvtI6gaUJNEC44=' WHERE [nProjectId]=" + project);
            DataRow row = lic.ExecuteQuery("SELECT * FROM [tblProjectDS] WHERE [nProjectId]=" + project).Tables[0].Rows[0];
            // A VNDataStore built from a tblProjectDS row takes its credentials from
            // tSecurityAccess and its ID from the row's store type.
            var fromRow = new VNDataStore(row);
            Assert.True(fromRow.TestConnection());
            Assert.Equal((int)VNDataStore.DataStoreType.cenDef, fromRow.ID);
            lic.ExecuteNonQuery("DELETE FROM [tblProjectDS] WHERE [nProjectId]=" + project);
        }
    }
}
