/*
 * Checks the T-SQL text that SQLStatementBuilder produces. The first test gives the condition,
 * select and sort out of order, then reuses one builder for insert, update and delete, showing
 * that conditions and fields carry across statements. The second test covers how each value type,
 * name and condition is written.
 */
using CyneZo;
using Xunit;

namespace Census.Tests.CyneZoTests
{
    public class SQLStatementBuilderTests
    {
        [Fact]
        public void PartsGivenInAnyOrderMakeOneStatement()
        {
            var sql = new SQLStatementBuilder();
            // The single quote in the value is doubled in the output.
            sql.AddEqualCondition("tName", "O'Neil");
            sql.Select("nID", "tblNextID", 1);
            sql.Sort("nID", OrderDirection.Descending);
            Assert.Equal("SELECT TOP 1 [nID] FROM [tblNextID] WHERE [tName]='O''Neil' ORDER BY [nID] DESC", sql.ToString());
            Assert.Equal("[tName]='O''Neil'", sql.WhereCondition);

            // Turned into an insert, the builder writes its equal condition as a value too.
            sql.Start_Insert("tblNextID");
            sql.AddInsertField("nID", 2);
            Assert.Equal("INSERT INTO [tblNextID] ([nID],[tName]) VALUES (2,'O''Neil')", sql.ToString());

            sql.Start_Update("tblNextID");
            // The insert field becomes the SET list, and the equal condition stays as the WHERE.
            Assert.Equal("UPDATE [tblNextID] SET [nID]=2 WHERE [tName]='O''Neil'", sql.ToString());

            sql.Start_Delete("tblNextID");
            sql.AddINCondition("nID", new[] { 1, 2 });
            Assert.Equal("DELETE FROM [tblNextID] WHERE [tName]='O''Neil' AND [nID] IN (1,2)", sql.ToString());
        }

        [Fact]
        public void ValuesAndConditionsAreWrittenAsTSql()
        {
            var sql = new SQLStatementBuilder();
            // A closing bracket in a name is doubled, so tbl]x is written [tbl]]x].
            sql.SelectAll("tbl]x");
            sql.AddEqualCondition("fDone", true);
            sql.AddLTCondition("dWhen", new System.DateTime(2024, 1, 2, 3, 4, 5));
            sql.AddCondition_IsNull("tA");
            sql.AddNotEqualCondition("nB", 1.5m);
            // An empty condition adds nothing; a non-empty one is wrapped in parentheses so its OR
            // stays inside.
            sql.AndToAllWhere("");
            sql.AndToAllWhere("nC=1 OR nC=2");
            // An empty IN list becomes 1=0, which matches no rows.
            sql.AddINCondition("nD", new int[0]);
            // The third argument true compares case-insensitively by lowering both sides.
            sql.AddEqualCondition("tName", "Ann", true);
            Assert.Equal("SELECT * FROM [tbl]]x] WHERE [fDone]=1 AND [dWhen]<'2024-01-02T03:04:05' AND [tA] IS NULL AND [nB]<>1.5"
                + " AND (nC=1 OR nC=2) AND 1=0 AND LOWER([tName])=LOWER('Ann')", sql.ToString());

            var count = sql.GetSQL().GetCountSQL();
            Assert.StartsWith("SELECT COUNT(*) FROM [tbl]]x] WHERE [fDone]=1", count.GetSQL());

            var numeric = new SQLStatementBuilder();
            numeric.Select(new[] { "nID", "tName" }, "tblUsers");
            // 00x is not a number, so the condition becomes 1=0.
            numeric.AddCondition_MatchNumericValue("tEmployeeID", "00x", true);
            Assert.Equal("SELECT [nID],[tName] FROM [tblUsers] WHERE 1=0", numeric.ToString());
        }
    }
}
