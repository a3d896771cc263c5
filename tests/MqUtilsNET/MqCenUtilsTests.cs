/*
 * Exercises the library's null-tolerant conversions, SQL and text helpers, CSV export and import,
 * and decryption, each as inputs checked against expected outputs. The conversions give an empty
 * string, zero, false or DateTime.MinValue for null, DBNull or unreadable text rather than
 * throwing. Decryption throws when the key does not match.
 */
using MqUtilsNET;
using System;
using System.Data;
using Xunit;

namespace Census.Tests.MqUtilsNETTests
{
    public class MqCenUtilsTests
    {
        [Fact]
        public void NullHelpersGiveTheEmptyValueForNullDBNullAndBadText()
        {
            Assert.Equal("", MqCenUtils.IfNull(DBNull.Value));
            Assert.Equal("", ((object)null).IfNull());
            Assert.Equal("12", MqCenUtils.IfNull(12));

            Assert.Equal(0, MqCenUtils.IfNullL(DBNull.Value));
            Assert.Equal(42, " 42 ".IfNullL());
            // The fraction of numeric text is dropped, so "7.9" gives 7.
            Assert.Equal(7, MqCenUtils.IfNullL("7.9"));
            Assert.Equal(0, MqCenUtils.IfNullL("abc"));
            Assert.Equal(1, MqCenUtils.IfNullL(true));
            Assert.Equal(5, MqCenUtils.IfNullL(5L));

            Assert.Equal(DateTime.MinValue, MqCenUtils.IfNullDate(DBNull.Value));
            Assert.Equal(DateTime.MinValue, MqCenUtils.IfNullDate("not a date"));
            Assert.Equal(new DateTime(2024, 3, 1), MqCenUtils.IfNullDate("2024-03-01"));

            Assert.False(MqCenUtils.IfNullBoolean(DBNull.Value));
            Assert.True(MqCenUtils.IfNullBoolean("Yes"));
            // Besides "Yes", the number -1 counts as true, while the text "0" is false.
            Assert.True(MqCenUtils.IfNullBoolean(-1));
            Assert.False(MqCenUtils.IfNullBoolean("0"));
            bool? unset = null;
            Assert.False(unset.IfNullBoolean());

            Assert.Equal(12.5m, MqCenUtils.IfNullCurrency("12.50"));
            Assert.Equal(0m, MqCenUtils.IfNullCurrency("n/a"));

            Assert.True(MqCenUtils.IsNullOrEmpty(DBNull.Value));
            Assert.False(MqCenUtils.IsNullOrEmpty(0));
            Assert.True("-3.5".IsNumeric());
            Assert.False("3a".IsNumeric());
        }

        [Fact]
        public void SqlAndTextHelpers()
        {
            Assert.Equal("[tblMailQueue]", MqCenUtils.BracketString("tblMailQueue"));
            Assert.Equal("[tblMailQueue]", MqCenUtils.BracketString("[tblMailQueue]"));
            // The quote inside is doubled before the surrounding quotes are added.
            Assert.Equal("'O''Neil'", VNString.SurroundSingleQuote("O'Neil"));

            // Placeholders are filled by index from the array. {x} is not an index and {3} has no
            // value, so both stay as written.
            Assert.Equal("Laptop for Ann {x} {3}", MqCenUtils.FormatString("{1} for {0} {x} {3}", new[] { "Ann", "Laptop" }));
            // The date comes from the first argument and the time of day from the second, whose
            // own date is ignored.
            Assert.Equal(new DateTime(2024, 5, 6, 14, 30, 0),
                MqCenUtils.MergeDateAndTime(new DateTime(2024, 5, 6, 9, 0, 0), new DateTime(1899, 12, 30, 14, 30, 0)));

            char bad = ' ';
            // The first character that is neither a letter nor a digit is handed back through the
            // ref argument: the space here, the hyphen below.
            Assert.False(VNString.IsAlphaNum("First Name", ref bad));
            Assert.Equal(' ', bad);
            Assert.False(VNString.IsAlphaNum("a-b", ref bad));
            Assert.Equal('-', bad);
            Assert.True(VNString.IsAlphaNum("Name2", ref bad));

            Assert.Equal("a b&c", MqCenUtils.URLDecode(MqCenUtils.URLEncode("a b&c")));
            Assert.Equal("&lt;a&gt; &amp; &apos;b&apos; &quot;", VNString.EncodeXMLValueForDataGrid("<a> & 'b' \""));
            // Slashes at the joins are merged or added so that exactly one separates each part,
            // and the leading slash stays.
            Assert.Equal("/connect/view/localization/en/R.js", URI.Combine("/connect/", "/view", "localization/", "en", "R.js"));
            // The new parameter follows the existing query after '&', and its space is escaped as
            // %20.
            Assert.Equal("https://host/cb?a=1&id=5%206", URI.AddParameter(new Uri("https://host/cb?a=1"), "id", "5 6").AbsoluteUri);
        }

        [Fact]
        public void ScalarListsAndCsvFiles()
        {
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Rows.Add("a\"b");
            table.Rows.Add(DBNull.Value);
            // Inside quotes, a quote in a value is doubled, and DBNull becomes an empty quoted
            // cell.
            Assert.Equal("\"a\"\"b\",\"\"", VNDataSet.ToCSV(table, false, ",", "", "\""));
            Assert.Equal("Name\na\"b\n", VNDataSet.ToCSV(table, true, ";", "\n", ""));

            string path = System.IO.Path.GetTempFileName();
            // The header's space after the comma is dropped from the column name. The quoted field
            // keeps its comma and leading space, and its doubled quote becomes one quote. The
            // short row S2 leaves its Name cell DBNull.
            System.IO.File.WriteAllText(path, "Serial, Name\n\"S1\",\" Laptop, 14\"\"\"\nS2\n");
            DataTable csv = CSV.CSVFileToDataSetAlt(path, true);
            Assert.Equal(new[] { "Serial", "Name" }, new[] { csv.Columns[0].ColumnName, csv.Columns[1].ColumnName });
            Assert.Equal(" Laptop, 14\"", csv.Rows[0]["Name"]);
            Assert.Equal(DBNull.Value, csv.Rows[1]["Name"]);
            VNDataTable.TrimAllValues(csv);
            Assert.Equal("Laptop, 14\"", csv.Rows[0]["Name"]);
            // Without a header the first line is read as a data row, so all three lines are
            // counted.
            Assert.Equal(3, CSV.CSVFileToDataSetAlt(path, false).Rows.Count);
            System.IO.File.Delete(path);
        }

        [Fact]
        public void DecryptReadsAes256CbcWithTheIVInFront()
        {
            // Written by: openssl enc -aes-256-cbc -K <sha256 of "test-key"> -iv 0011..eeff, IV prepended.
            const string cipher = "ABEiM0RVZneImaq7zN3u/x28VjahN571HZH82tn1BDI=";
            Assert.Equal("user-password", Crypto.Decrypt(cipher, "test-key"));
            Assert.Equal("", Crypto.Decrypt("", "test-key"));
            // A key that differs makes decryption throw.
            Assert.ThrowsAny<System.Security.Cryptography.CryptographicException>(() => Crypto.Decrypt(cipher, "other-key"));
        }
    }
}
