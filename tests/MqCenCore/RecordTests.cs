/*
 * Tests record create, read, find, update and delete, and saved queries, on the Assets project of
 * a sample session; each test closes its session itself. Fields are addressed by DeclaredDtsField
 * pairs of id and column name, by bare id, or by column name, and the results are checked against
 * the sample data's counts.
 */
using CyneZo;
using MqCenCore;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace Census.Tests.MqCenCoreTests
{
    public class RecordTests
    {
        private static readonly DeclaredDtsField Name = new DeclaredDtsField(1, "tName");
        private static readonly DeclaredDtsField Serial = new DeclaredDtsField(2, "tSerialNumber");
        private static readonly DeclaredDtsField Status = new DeclaredDtsField(3, "nStatus");
        private static readonly DeclaredDtsField Cost = new DeclaredDtsField(6, "cCost");

        [Fact]
        public void RecordsAreCreatedReadFoundUpdatedAndDeleted()
        {
            var session = SessionTests.LogOn();
            VNProject assets = session.OpenProject(VNProject.ProjTemplate.Assets);
            FieldValueCollection values = assets.FieldValuesToSave();
            values.Add(Name, "Laptop 99");
            values.Add(Serial, "SN-9999");
            values.Add(Status, "In Stock");
            values.Add(Cost, 450.25m);
            int id = assets.Records.Create(values);
            Assert.True(id >= 7);
            try
            {
                DtsRecord record = assets.Records.GetRecord(id);
                Assert.Equal("Laptop 99", record.GetFieldValueS(Name));
                Assert.Equal("In Stock", record.GetFieldValueS(Status));
                // After this flag is set, choice fields return their choice ID, "2", instead of
                // the text "In Stock".
                record.GetChoiceFieldValueAsID = true;
                Assert.Equal("2", record.GetFieldValueS(Status));
                Assert.Equal(450.25m, record.GetFieldValueC(Cost));
                // The lookup uses lower-case "sn-9999" for the stored "SN-9999", so matching by
                // serial ignores case.
                Assert.Equal(id, assets.Records.GetRecord(Serial, "sn-9999").ID);

                var update = assets.FieldValuesToSave();
                // Update values can be given by column name, with the choice ID as a number.
                update.Add("nStatus", 3);
                Assert.True(record.Update(update));
                Assert.Equal(3, record.GetFieldValueL(Status));
                record.UpdateField(1, "Laptop 99b");
                Assert.Equal("Laptop 99b", assets.Records.GetRecord(id).GetFieldValueS(1));

                var inRepair = new SQLStatementBuilder();
                inRepair.AddEqualCondition("nStatus", 3);
                // The sample's record 3 and the new record both match the condition, so two IDs
                // come back.
                Assert.Equal(new[] { 3, id }, assets.Records.GetIDs(inRepair));
                DataTable names = assets.Records.Get("[nStatus]=3", "tName");
                Assert.Equal(new[] { "Laptop 03", "Laptop 99b" }, names.Rows.Cast<DataRow>().Select(r => (string)r[0]));
                Assert.Equal(2, record.GetFieldValues(Name, Status).Count);
            }
            finally
            {
                var messages = new List<string>();
                // Delete runs in finally, so the record is removed even when an assertion fails.
                // It returns true although 12345 is missing, and reports that ID through messages.
                Assert.True(assets.Records.Delete(new[] { id, 12345 }, ref messages));
                Assert.Equal(new[] { "Record 12345 does not exist in IT Assets" }, messages);
            }
            // GetRecord returns null for an ID that has been deleted.
            Assert.Null(assets.Records.GetRecord(id));
            session.CloseSession();
        }

        [Fact]
        public void SavedQueriesRunOnTheRecords()
        {
            var session = SessionTests.LogOn();
            VNProject assets = session.OpenProject("IT Assets", false);
            var engine = new MqQueryEngine(assets);
            // In Count style the first cell holds the count: query 1 gives 3 records and query 0
            // gives 13.
            Assert.Equal(3, (int)engine.GetQueryDataSet(1, new[] { 0 }, QueryStyle.Count).Tables[0].Rows[0][0]);
            Assert.Equal(13, (int)engine.GetQueryDataSet(0, new[] { 0 }, QueryStyle.Count).Tables[0].Rows[0][0]);

            DataTable byStatus = engine.GetQueryDataSet(1, new[] { 3 }, QueryStyle.DataEntry).Tables[0];
            Assert.Equal(new[] { "In Repair:1", "In Use:2" }, byStatus.Rows.Cast<DataRow>().Select(r => r[0] + ":" + r[1]));
            DataTable onLoan = engine.GetQueryDataSet(3, new[] { 1, 4 }, QueryStyle.DataText).Tables[0];
            Assert.Equal(new[] { "Laptop 02/Laptop", "Tablet 02/Tablet" }, onLoan.Rows.Cast<DataRow>().Select(r => r[0] + "/" + r[1]));
            // A query ID the project does not have throws ArgumentException.
            Assert.Throws<System.ArgumentException>(() => engine.GetQueryDataSet(99, new[] { 0 }, QueryStyle.Count));
            // The percentage is query 1's count over query 0's count times 100: 3 × 100 / 13,
            // about 23.08.
            Assert.Equal(300m / 13, new Metrics(session).GetPercentage("IT Assets", 1, "IT Assets", 0));

            // A query saved with conditions built on fields runs the same way.
            var query = new VNQuery { Name = "Tablets" + System.Guid.NewGuid().ToString("N").Substring(0, 6), Caption = "Tablets in use" };
            query.ConditionExpressions.AndEquals(assets.Fields.GetField("nAssetType"), 102);
            query.ConditionExpressions.AndEquals(assets.Fields.GetField("nStatus"), 1);
            // Each condition is wrapped in parentheses, and the conditions are joined with AND.
            Assert.Equal("([nAssetType]=102) AND ([nStatus]=1)", query.ConditionExpressions.ToString());
            Assert.True(query.AddToDB(assets));
            // AddToDB gives the query its ID, which is then used to run it like a saved query.
            Assert.Equal(1, (int)engine.GetQueryDataSet(query.ID, new[] { 0 }, QueryStyle.Count).Tables[0].Rows[0][0]);
            // The query has a random name and is removed afterwards, so repeated runs do not leave
            // queries behind.
            assets.Queries.Remove(query.ID);
            Assert.False(assets.Queries.Exists(query.ID));
            session.CloseSession();
        }
    }
}
