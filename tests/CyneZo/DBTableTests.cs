/*
 * Checks DBTable's schema and record operations on throwaway tables in the definition store. The
 * first test builds a table with a primary key. It then adds, sizes, retypes, renames, deletes and
 * copies columns, creates and lists indexes, and tells tables from views. The second test saves a
 * record through IUpdateableRecord, updates it in place, and finds, counts and deletes it with the
 * lookup helpers. Each test creates its own uniquely named table and drops it in finally, even
 * when an assertion fails.
 */
using CyneZo;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Census.Tests.CyneZoTests
{
    public class DBTableTests
    {
        /// <summary>
        /// Minimal IUpdateableRecord: SaveRecord takes the row's key from ID and the columns to
        /// write from FieldValues.
        /// </summary>
        private class Record : IUpdateableRecord
        {
            public int ID { get; set; }
            public List<FieldValueMapping> FieldValues { get; set; }
        }

        [Fact]
        public void FieldsIndexesAndTableTypeAreManaged()
        {
            VNDataStore ds = TestDb.Open("CensusDef", VNDataStore.DataStoreType.cenDef);
            string name = TestDb.NewTableName("tblSchema");
            ds.ExecuteNonQuery("CREATE TABLE [" + name + "] ([nID] [int] NOT NULL, CONSTRAINT [PK_" + name + "] PRIMARY KEY CLUSTERED ([nID] ASC))");
            var table = ds.GetTable(name);
            try
            {
                Assert.True(table.Exists());
                Assert.False(ds.GetTable(name + "x").Exists());
                // AddField returns true on success. A size of 0 is passed for types that take no
                // length.
                Assert.True(table.AddField("tCode", DataType.Text, 20));
                Assert.True(table.AddField("fDone", DataType.Boolean, 0));
                // The fourth argument makes a computed column, here twice nID.
                Assert.True(table.AddField("nTotal", DataType.Number, 0, "[nID]*2"));
                // The lookup ignores case, since the column was added as tCode.
                Assert.True(table.FieldExists("tcode"));
                Assert.Equal(20, table.GetColumnSize("tCode"));
                // Four columns: nID plus the three just added, the computed one included.
                Assert.Equal(4, table.GetColumnCount());
                Assert.Equal(DBTable.TableType.Table, table.GetTableType());

                table.CreateIndex(new FieldIndexInfo { Name = "IX_" + name + "_Code", IsUnique = true, Columns = new List<string> { "tCode" } });
                Assert.True(table.IndexExists("IX_" + name + "_Code"));
                // GetTableIndexes is given the columns to consider. The result holds both the
                // primary key on nID and the new unique, non-primary index on tCode.
                var indexes = table.GetTableIndexes(new List<string> { "tCode", "nID" });
                Assert.Contains(indexes, i => i.IsPrimary && i.Columns.SequenceEqual(new[] { "nID" }));
                Assert.Contains(indexes, i => i.IsUnique && !i.IsPrimary && i.Columns.SequenceEqual(new[] { "tCode" }));

                // The type change keeps the values and rebuilds the unique index.
                ds.ExecuteNonQuery("INSERT INTO [" + name + "] ([nID],[tCode]) VALUES (1,'42')");
                // The stored text '42' becomes the number 42, and the unique index on the column
                // still exists afterwards, so the index survives the type change.
                Assert.True(table.AlterFieldType("tCode", DataType.Number, 0));
                Assert.Equal(42, (int)ds.ExecuteScalar("SELECT [tCode] FROM [" + name + "]"));
                Assert.True(table.IndexExists("IX_" + name + "_Code"));

                Assert.True(table.RenameField("tCode", "nCode"));
                // Renaming a column that no longer exists returns false rather than throwing.
                Assert.False(table.RenameField("tCode", "nOther"));
                Assert.True(table.FieldExists("nCode") && !table.FieldExists("tCode"));
                Assert.True(table.DeleteField("fDone"));
                Assert.False(table.FieldExists("fDone"));

                string copy = name + "c";
                // Only the columns are copied: the copy has as many columns as the source but no
                // rows, although the source holds one.
                Assert.True(table.CopyTableStructure(copy));
                Assert.Equal(table.GetColumnCount(), ds.GetTable(copy).GetColumnCount());
                Assert.Equal(0, (int)ds.ExecuteScalar("SELECT COUNT(*) FROM [" + copy + "]"));
                ds.ExecuteNonQuery("DROP TABLE [" + copy + "]");

                ds.ExecuteNonQuery("CREATE VIEW [" + name + "v] AS SELECT [nID] FROM [" + name + "]");
                // GetTableType tells a view apart from a table in the same store.
                Assert.Equal(DBTable.TableType.View, ds.GetTable(name + "v").GetTableType());
                ds.ExecuteNonQuery("DROP VIEW [" + name + "v]");
            }
            finally
            {
                ds.ExecuteNonQuery("DROP TABLE [" + name + "]");
            }
        }

        [Fact]
        public void RecordsAreSavedFoundAndDeleted()
        {
            VNDataStore ds = TestDb.Open("CensusDef", VNDataStore.DataStoreType.cenDef);
            string name = TestDb.NewTableName("tblRec");
            ds.ExecuteNonQuery("CREATE TABLE [" + name + "] ([nID] [int] NOT NULL, [tName] [nvarchar] (50) NULL, [fActive] [bit] NULL, [tAlias_0] [nvarchar] (50) NULL)");
            var table = ds.GetTable(name);
            try
            {
                var record = new Record
                {
                    ID = 7,
                    FieldValues = new List<FieldValueMapping> { new FieldValueMapping("tName", "Laptop", DataType.Text), new FieldValueMapping("fActive", true, DataType.Boolean) }
                };
                // The first save inserts row 7. The second, with the same ID, updates that row,
                // which leaves one row holding Tablet.
                Assert.True(table.SaveRecord(record));
                record.FieldValues[0].Value = "Tablet";
                Assert.True(table.SaveRecord(record));
                Assert.Equal(1, (int)ds.ExecuteScalar("SELECT COUNT(*) FROM [" + name + "]"));
                Assert.Equal("Tablet", table.GetRecordValue(7, "nID", "tName"));
                // The Boolean mapping is stored as a bit and read back as true.
                Assert.Equal(true, ds.ExecuteScalar("SELECT [fActive] FROM [" + name + "]"));

                Assert.True(table.RecordExists(7, "nID"));
                // The name lookup ignores case: TABLET finds Tablet and returns its ID through
                // found.
                Assert.True(table.RecordExists("tName", "TABLET", out int found));
                Assert.Equal(7, found);
                Assert.False(table.RecordExists("tName", "Phone"));
                Assert.Equal(7, table.GetRecordID("tName", "Tablet", "nID"));
                // A missing record gives the ID_NotFound constant rather than throwing.
                Assert.Equal(DBTable.ID_NotFound, table.GetRecordID("nID", 8, "nID"));
                Assert.Equal(7, table.GetMax("nID"));
                // With a filter that matches no rows, GetMax returns 0.
                Assert.Equal(0, table.GetMax("nID", "[nID] > 7"));

                ds.ExecuteNonQuery("UPDATE [" + name + "] SET [tAlias_0]='00123'");
                // FirstMatchInFields searches the columns whose names start with tAlias_. With the
                // last argument true, the stored 00123 matches 123 despite its leading zeros; with
                // false it does not.
                Assert.Equal(7, table.FirstMatchInFields("123", "tAlias_", "nID", true));
                Assert.Equal(DBTable.ID_NotFound, table.FirstMatchInFields("123", "tAlias_", "nID", false));

                // DeleteRecord removes rows by key column and value.
                table.DeleteRecord("nID", 7);
                Assert.False(table.RecordExists(7, "nID"));
            }
            finally
            {
                ds.ExecuteNonQuery("DROP TABLE [" + name + "]");
            }
        }
    }
}
