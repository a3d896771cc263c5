using ADODB;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using Xunit;

namespace Census.Tests.StubsTests
{
    public class ADODBTests
    {
        /// <summary>The recordset the importers build in code (Converter.CreateRSToSave).</summary>
        [Fact]
        public void RecordsetWithoutConnectionKeepsItsRecordsInMemory()
        {
            var rs = new Recordset { ActiveConnection = null, CursorLocation = CursorLocationEnum.adUseClient };
            rs.Fields.Append("tSID", DataTypeEnum.adVarWChar, 4, FieldAttributeEnum.adFldUnspecified, Type.Missing);
            rs.Fields.Append("Name", DataTypeEnum.adVarWChar, 500, FieldAttributeEnum.adFldUnspecified, Type.Missing);
            rs.Open(Type.Missing, Type.Missing);
            Assert.True(rs.EOF);

            rs.AddNew(Type.Missing, Type.Missing);
            rs.Fields["tsid"].Value = "12";
            rs.Fields[1].Value = "Ann";
            rs.Update(Type.Missing, Type.Missing);
            Assert.Throws<ArgumentException>(() => rs.Fields["tSID"].Value = "12345");

            var fields = new List<string>();
            foreach (var item in rs.Fields)
            {
                var field = (Field)item;
                fields.Add(field.Name + " " + field.Type + " " + field.Value);
            }
            Assert.Equal(new[] { "tSID adVarWChar 12", "Name adVarWChar Ann" }, fields);
            Assert.False(rs.EOF);
            Assert.Equal(1, rs.RecordCount);
            Assert.Throws<IndexOutOfRangeException>(() => rs.Fields["missing"]);
        }

        /// <summary>
        /// A recordset on a single-table SELECT writes AddNew(fields, values) at once and a changed
        /// record on Update (MqEmail.AddMailQueueRow), on the sample installation's MariaDB.
        /// </summary>
        [Fact]
        public void RecordsetOnATableWritesAddedAndChangedRecords()
        {
            string connectionString = "Provider=SQLOLEDB;Data Source=127.0.0.1," + (Environment.GetEnvironmentVariable("CENSUS_DB_PORT") ?? "3306")
                + ";Initial Catalog=CensusDef;User ID=census;Password=census";
            string table = "tblAdo" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var db = new OleDbConnection(connectionString);
            db.Open();
            new OleDbCommand("CREATE TABLE [" + table + "] ([nID] [int] NOT NULL PRIMARY KEY, [tFrom] nvarchar (50), [nHTML] bit DEFAULT 0 NOT NULL)", db).ExecuteNonQuery();
            var conn = new Connection();
            conn.Open(connectionString);
            try
            {
                var rs = new Recordset();
                rs.Open("SELECT * FROM [" + table + "] WHERE 0=1", conn, CursorTypeEnum.adOpenKeyset, LockTypeEnum.adLockOptimistic, 1);
                rs.AddNew(new object[] { "nID", "tFrom", "nHTML" }, new object[] { 7, "o'neil@x", 1 });
                rs.Close();

                rs.Open("SELECT [nID], [tFrom] FROM [" + table + "] ORDER BY [nID]", conn);
                rs.Fields["tFrom"].Value = "b@x";
                rs.Update();
                rs.Open("SELECT * FROM [" + table + "]", conn);
                Assert.Equal(new object[] { 7, "b@x", true }, new[] { rs.Fields["nID"].Value, rs.Fields["tFrom"].Value, rs.Fields["nHTML"].Value });
                rs.MoveNext();
                Assert.True(rs.EOF);
            }
            finally
            {
                conn.Close();
                new OleDbCommand("DROP TABLE [" + table + "]", db).ExecuteNonQuery();
                db.Dispose();
            }
        }
    }
}
