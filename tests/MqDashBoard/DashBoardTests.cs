/*
 * Calls the dashboard library on the sample installation the way the web application does. The
 * Census data provider counts, groups and lists the records of the sample asset project and
 * returns them as Data/Item XML. The preferences object offers a user's widgets and keeps that
 * user's column layout. DashBoardLayout edits the layout's settings string, and
 * DashBoardQueryHelper turns query tables into the same XML. Items flattens that XML to
 * space-separated Field=Value pairs, so each expected result fits in one string.
 */
using Census.Tests.MqCenCoreTests;
using MqCenCore;
using MqDashBoard;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Census.Tests.MqDashBoardTests
{
    /// <summary>The dashboard library on the sample installation, as the web app calls it.</summary>
    public class DashBoardTests
    {
        /// <summary>
        /// A missing Field or Value element casts to null and joins as empty text, which is why a
        /// bare count appears as "=3".
        /// </summary>
        private static string Items(XElement data)
        {
            return string.Join(" ", data.Elements("Item").Select(i => (string)i.Element("Field") + "=" + (string)i.Element("Value")));
        }

        [Fact]
        public void CensusProviderCountsQueriesOfAViewsProject()
        {
            // The provider works under a password session of the non-administrator sample user.
            var provider = DashBoardFactory.CreateDashBoardDataProvider(DashBoardProvider.Census, SessionTests.LogOn());
            Assert.Equal("=3", Items(provider.GetCount("VIEWID1", 1)));
            Assert.Equal("=15", Items(provider.GetPercentage("IT Assets", 0, "VIEWID1", 3)));
            Assert.Equal("In Repair=1 In Stock=1 In Use=3 Retired=1", Items(provider.GetCountGroupBy("IT Assets", 0, 3)));
            // Top 2 keeps the two largest groups, largest first; with true the rest are summed
            // into Other: In Stock 1 + Retired 1 = 2.
            Assert.Equal("In Use=3 In Repair=1", Items(provider.GetCountGroupByTop("IT Assets", 0, 3, 2, false)));
            Assert.Equal("In Use=3 In Repair=1 Other=2", Items(provider.GetCountGroupByTop("IT Assets", 0, 3, 2, true)));
            // GetData on this project gives two items with values and no field names.
            Assert.Equal("=2 =5", Items(provider.GetData("IT Assets", 3)));
        }

        [Fact]
        public void CensusPreferencesOfferTheUsersWidgetsAndKeepTheirLayout()
        {
            var ann = DashBoardFactory.CreateDashBoardPreferences(DashBoardProvider.Census, SessionTests.LogOn());
            var admin = DashBoardFactory.CreateDashBoardPreferences(DashBoardProvider.Census, SessionTests.LogOn("admin", "admin"));
            // The non-administrator sample user is offered five widgets, in this ID order; the
            // administrator is offered six.
            Assert.Equal(new[] { "1", "15", "17", "18", "19" }, ann.GetAvailableWidgets().Elements("UserWidget").Select(w => (string)w.Element("ID")));
            Assert.Equal(6, admin.GetAvailableWidgets().Elements("UserWidget").Count());

            ann.SetSettingsString("column1=1&column2=15,17&column3=20");
            // The administrator's save does not change the sample user's layout read next, so
            // layouts are kept per user.
            admin.SetSettingsString("column1=18");
            XElement installed = ann.GetInstalledWidgets();
            // Widget 20 is in the saved string but is not installed, since it is not among this
            // user's available widgets. Column and Position count from 1, so 17 is second in
            // column 2.
            Assert.Equal(new[] { "1:1:1", "15:2:1", "17:2:2" }, installed.Elements("UserWidget")
                .Select(w => w.Element("ID").Value + ":" + w.Element("Column").Value + ":" + w.Element("Position").Value));
            // Installed widgets carry a TemplateWidget flag, true for widget 1.
            Assert.True((bool)installed.Element("UserWidget").Element("TemplateWidget"));
            // The settings string comes back exactly as saved, still naming the uninstalled widget
            // 20.
            Assert.Equal("column1=1&column2=15,17&column3=20", ann.GetSettingsString());
        }

        [Fact]
        public void LayoutAddsRemovesAndMovesWidgets()
        {
            // The available widget list is built by hand with one height per widget: 300 for
            // widget 1, 100 for the rest.
            var available = XElement.Parse("<UserWidgets>" + string.Concat(new[] { 1, 15, 17, 18, 19 }.Select(id =>
                "<UserWidget><ID>" + id + "</ID><Height>" + (id == 1 ? 300 : 100) + "</Height></UserWidget>")) + "</UserWidgets>");
            // The default layout of Settings.Designer.cs, with its &amp;.
            var layout = new DashBoardLayout("column1=1&amp;column2=15,17&amp;column3=");
            // The &amp; entities are read as plain separators, and GetSettingsString always writes
            // a bare '&'.
            Assert.Equal("column1=1&column2=15,17&column3=", layout.GetSettingsString());

            // Both new widgets land in the empty third column, in the order given.
            layout.AddWidgets("18,19", available);
            Assert.Equal("column1=1&column2=15,17&column3=18,19", layout.GetSettingsString());
            // Adding a widget that is already on the board places a second copy; IDs are not made
            // unique.
            layout.AddWidgets("1", available);
            Assert.Equal("column1=1,1&column2=15,17&column3=18,19", layout.GetSettingsString());

            // Removing ID 1 takes out both copies in column 1, leaving that column empty.
            layout.RemoveWidgets("1,17");
            // An empty ID list adds nothing.
            layout.AddWidgets("", available);
            Assert.Equal("column1=&column2=15&column3=18,19", layout.GetSettingsString());
            // Columns the string leaves out come out empty, and the output always lists column1 to
            // column3 in that order, whatever order the input used.
            Assert.Equal("column1=19&column2=&column3=15,18", new DashBoardLayout("column3=15,18&column1=19").GetSettingsString());
        }

        [Fact]
        public void QueryResultsBecomeDataItems()
        {
            // A table with a Field and a Value column gives one Item per row, with Value written
            // before Field. The row whose Field is a single space is dropped.
            var ds = new DataSet();
            DataTable pairs = ds.Tables.Add();
            pairs.Columns.Add("Field");
            pairs.Columns.Add("Value", typeof(int));
            pairs.Rows.Add("Laptop", 3);
            pairs.Rows.Add(" ", 9);
            Assert.Equal("<Data><Item><Value>3</Value><Field>Laptop</Field></Item></Data>",
                DashBoardQueryHelper.GetXMLFromDataSet(ds).ToString(SaveOptions.DisableFormatting));

            DataTable single = new DataTable();
            single.Columns.Add("Count", typeof(int));
            single.Columns.Add("A");
            single.Columns.Add("B");
            single.Rows.Add(5, "x", "y");
            ds.Tables.Clear();
            ds.Tables.Add(single);
            // A table with a count column and two text columns gives no items at all.
            Assert.Equal("<Data />", DashBoardQueryHelper.GetXMLFromDataSet(ds).ToString());
            single.Columns.RemoveAt(2);
            single.Columns.RemoveAt(1);
            // Once only the count column is left, each row gives an Item with a Value and no
            // Field.
            Assert.Equal("<Data><Item><Value>5</Value></Item></Data>", DashBoardQueryHelper.GetXMLFromDataSet(ds).ToString(SaveOptions.DisableFormatting));
        }
    }
}
