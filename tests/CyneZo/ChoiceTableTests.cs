/*
 * Exercises a choice list end to end against the definition store. It creates and registers a
 * table from a ChoiceTableDef, reloads it by name and by a Field, then adds, renames and removes
 * choices and checks dependent values and import timestamps. Several ChoiceTable instances over
 * the same table are compared, so each assertion also shows whether a change made through one
 * instance is seen by another. The finally block drops the table and its registration row, so a
 * rerun starts clean.
 */
using CyneZo;
using System.Linq;
using Xunit;

namespace Census.Tests.CyneZoTests
{
    public class ChoiceTableTests
    {
        [Fact]
        public void AListIsCreatedRegisteredEditedAndLookedUp()
        {
            VNDataStoreCollection stores = TestDb.Stores();
            VNDataStore def = stores.Get(VNDataStore.DataStoreType.cenDef);
            string name = TestDb.NewTableName("tblColour");
            var tableDef = new ChoiceTableDef
            {
                ID = 501, SourceTableName = name, Caption = "Colour", DSType = VNDataStore.DataStoreType.cenDef,
                DefaultChoices = new[] { "Red", "Green" }, ListType = ChoiceTable.Type.Short_Dynamic_1Col
            };
            ChoiceTable list = ChoiceTable.CreateAndRegister(tableDef, stores);
            try
            {
                Assert.True(VNSystemRelationshipObject.ExistsInDB(ChoiceTable.TBL_DTS_FIELD_VALUE_TABLES, ChoiceTable.FLD_DS_TYPE,
                    (int)VNDataStore.DataStoreType.cenDef, ChoiceTable.FLD_SRC_TBL_NAME, name, def));
                var loaded = new ChoiceTable(name, VNDataStore.DataStoreType.cenDef, stores);
                // The defaults were given as Red, Green but come back as Green, Red, even though
                // Green holds ID 2 (see GetName(2) below), so GetChoices orders by name rather
                // than by ID.
                Assert.Equal(new[] { "Green", "Red" }, loaded.GetChoices().Select(c => c.Name));
                Assert.Equal(new[] { "Green", "Red" }, list.GetChoices().Select(c => c.Name));

                // The padded name is trimmed on the way in, since GetName returns Blue. The two
                // defaults already hold IDs 1 and 2, so the new choice gets 3.
                int blue = list.AddChoiceToDB(" Blue ");
                Assert.Equal(3, blue);
                // A name already in the list is not added again, and AddChoiceToDB returns the
                // Take_Next_ID constant instead of an ID.
                Assert.Equal(ChoiceTable.Take_Next_ID, list.AddChoiceToDB("Red"));
                // loaded was built before Blue was added, yet it now sees three choices, so its
                // GetChoices reflects rows added through another instance.
                Assert.Equal(3, loaded.GetChoices().Count);
                Assert.Equal("Blue", list.GetName(blue));
                Assert.Equal(blue, list.GetID("Blue"));
                // IsValidValue accepts an ID written as text and reports through isID that it
                // matched as an ID; an unknown name fails.
                Assert.True(list.IsValidValue("2", out bool isID) && isID);
                Assert.False(list.IsValidValue("Purple", out isID));

                list.UpdateChoice(blue, "Navy");
                var fresh = new ChoiceTable(name, VNDataStore.DataStoreType.cenDef, stores);
                Assert.Equal("Navy", fresh.GetName(blue));
                // GetChoices(2) gives Green (2) and Navy (3) here and leaves out Red.
                Assert.Equal(new[] { 2, 3 }, fresh.GetChoices(2).Select(c => c.ID));
                Assert.Equal(blue, fresh.GetFromCustomID(3).ID);
                Assert.Equal(2, fresh.FindBestMatchCustomID(2).ID);

                // The removal is checked both on a freshly loaded table and on the instance that
                // made it, so both the store and that instance lose the choice.
                fresh.RemoveChoice(blue);
                Assert.False(new ChoiceTable(name, VNDataStore.DataStoreType.cenDef, stores).ValueExists(blue));
                Assert.False(fresh.ValueExists(blue));

                // A field names its list; the definition registered above is found for it.
                var field = new Field { ChoiceTable = name, ChoiceTable_DSType = VNDataStore.DataStoreType.cenDef, ChoiceTable_IDField = "nID", ChoiceTable_NameField = "tName", ChoiceTable_Where = "" };
                // Built from a Field, the table finds the definition registered by
                // CreateAndRegister, and ListType comes from it; the field carries no list type.
                var byField = new ChoiceTable(field, stores);
                Assert.Equal(ChoiceTable.Type.Short_Dynamic_1Col, byField.ListType);
                Assert.Equal("Green", byField.GetName(2));

                var sky = new ChoiceValue { Name = "Sky", DependentValue = 2 };
                // The dependent-value column is added before a choice carrying DependentValue is
                // saved.
                fresh.CreateDependentValueColumnInTable("tblOther");
                Assert.True(fresh.AddChoiceToDB(sky));
                Assert.Equal(2, new ChoiceTable(name, VNDataStore.DataStoreType.cenDef, stores).GetDependentValueID("Sky"));
                sky = fresh.GetChoice("Sky");
                // SetImportedTS stamps the choice through the table it belongs to. The latest
                // stamp is only checked to fall within the last five minutes.
                sky.SetImportedTS(fresh);
                Assert.True(fresh.GetLatestImportedTS() > System.DateTime.Now.AddMinutes(-5));
            }
            finally
            {
                // Cleanup removes both the table and its row in tblDtsFieldValueTables, so no
                // registration is left pointing at a dropped table.
                def.ExecuteNonQuery("DROP TABLE [" + name + "]");
                def.ExecuteNonQuery("DELETE FROM [tblDtsFieldValueTables] WHERE [tSourceTableName]='" + name + "'");
            }
        }
    }
}
