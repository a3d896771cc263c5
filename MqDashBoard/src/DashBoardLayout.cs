/*
 * Holds a dashboard's widget arrangement: which widgets sit in which column, and in what order.
 * The layout round-trips through a settings string via PopulateFromSettingsString and
 * GetSettingsString, and AddWidgets and RemoveWidgets edit the list in between. Heights are not
 * stored in the string. A layout read from it therefore has heights of 0 until AddWidgets
 * refreshes them from the widget catalogue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace MqDashBoard
{
    /// <summary>
    /// One placed widget. Column is 1-based, and Position orders widgets within a column, counting
    /// from 1; QuickSearch uses 0.
    /// </summary>
    public class InstalledWidget
    {
        public int WidgetID { get; set; }
        public int Column { get; set; }
        public int Position { get; set; }
        public int Height { get; set; }

        public InstalledWidget()
        { }

        public InstalledWidget(int WidgetID, int Column, int Position, int Height=0)
        {
            this.WidgetID = WidgetID;
            this.Column = Column;
            this.Position = Position;
            this.Height = Height;
        }
    }

    public class DashBoardLayout
    {
        public int ColumnCount { get; set; }
        public List<InstalledWidget> InstalledWidgets { get; set; }

        public DashBoardLayout()
        {
            // Both constructors fix three columns. A widget with a column outside 1..ColumnCount
            // stays in the list but is never written by GetSettingsString.
            ColumnCount = 3;
            Clear();
        }

        public DashBoardLayout(string SettingsString)
        {
            ColumnCount = 3;
            Clear();
            PopulateFromSettingsString(SettingsString);
        }

        public void Clear()
        {
            InstalledWidgets = new List<InstalledWidget>();
        }

        public void RemoveWidgets(string WidgetIDs)
        {
            // IDs are comma separated and blanks are dropped, so "3,,5," removes 3 and 5. Any
            // non-numeric entry makes Int32.Parse throw.
            string[] strWidgets = WidgetIDs.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            RemoveWidgets(strWidgets.Select(x => Int32.Parse(x)).ToList());
        }

        public void RemoveWidgets(List<int> WidgetIDs)
        {
                foreach (int widgetID in WidgetIDs)
                {
                    // RemoveAll drops every copy of the ID; IDs that are not present are ignored.
                    InstalledWidgets.RemoveAll(w => w.WidgetID == widgetID);
                }
        }

        public void AddWidgets(string WidgetIDs, XElement AvailableWidgets)
        { 
            char[] delimiter = {','};
            string[] strWidgets = WidgetIDs.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
            AddWidgets(strWidgets.Select(x => Int32.Parse(x)).ToList(), AvailableWidgets);
        }

        public void AddWidgets(List<int> WidgetIDs, XElement AvailableWidgets)
        {
            // Refreshes the heights of already placed widgets so the column totals below are real.
            // Every placed widget needs a matching UserWidget, with ID and Height, in
            // AvailableWidgets.
            foreach (var installedWidget in InstalledWidgets)
            {
                var XWidget = AvailableWidgets.Descendants("UserWidget").SingleOrDefault(w => int.Parse(w.Element("ID").Value) == installedWidget.WidgetID);
                installedWidget.Height = int.Parse(XWidget.Element("Height").Value);
            }

            //add QuickSearch as the first widget if exists
            if (WidgetIDs.Contains(1))
            {
                var XWidget = AvailableWidgets.Descendants("UserWidget").SingleOrDefault(w => int.Parse(w.Element("ID").Value) == 1);
                // Widget 1 goes to column 1 at position 0, ahead of anything numbered from 1.
                // Remove also takes it out of the caller's list.
                InstalledWidgets.Add(new InstalledWidget(1, 1, 0, int.Parse(XWidget.Element("Height").Value)));
                WidgetIDs.Remove(1);
            }

            foreach (int widgetID in WidgetIDs)
            {
                //Preference model population
                var XWidget = AvailableWidgets.Descendants("UserWidget").SingleOrDefault(w => int.Parse(w.Element("ID").Value) == widgetID);

                //Calculate widget height per column to find the shortest column
                Dictionary<int, int> dInstalledWidgetColumns = new Dictionary<int, int>();
                // Totals the heights in each column. OrderBy is stable, so ties go to the lowest
                // column: totals of 300, 200 and 200 pick column 2.
                for (int iColumnID = 1; iColumnID <= ColumnCount; iColumnID++)
                {
                    int iHeightSum = InstalledWidgets.Where(c => c.Column == iColumnID).Sum(c => c.Height);
                    dInstalledWidgetColumns.Add(iColumnID, iHeightSum);
                }
                int iShortestColumnID = dInstalledWidgetColumns.OrderBy(c => c.Value).FirstOrDefault().Key;

                // Count + 1 puts the widget last; a column already holding two widgets gives
                // position 3.
                int iWidgetPosition = InstalledWidgets.Where(c => c.Column == iShortestColumnID).Count() + 1; //add to the end

                // The widget is added at once so the next ID's pass counts its height. Several new
                // widgets therefore spread across the columns.
                InstalledWidgets.Add(new InstalledWidget(widgetID, iShortestColumnID, iWidgetPosition, int.Parse(XWidget.Element("Height").Value)));
            }
        }

        public string GetSettingsString()
        {
            // Empty columns still emit "columnN=", so every column appears. For example, a single
            // widget 4 in column 2 gives "column1=&column2=4&column3=".
            string settingsString = "";
            //column1=4,2,1&column2=0,3&column3=5,6
            for (int i = 1; i <= ColumnCount; i++)
            {
                if (i > 1)
                {
                    settingsString = settingsString + "&";
                }

                settingsString = settingsString + "column" + i + "=";
                var installedWidgets = InstalledWidgets.Where(w => w.Column == i).OrderBy(w => w.Position);
                int j = 0;
                foreach (InstalledWidget installedWidget in installedWidgets)
                {
                    j++;
                    settingsString = settingsString + installedWidget.WidgetID;
                    
                    // Comparing with the count leaves out the comma after the last widget of the
                    // column.
                    if (j!= installedWidgets.Count())
                    {
                        settingsString = settingsString + ",";
                    }
                }
                
            }
            return settingsString;
        }

        public void PopulateFromSettingsString (string SettingsString)
        {
            // Empty segments are dropped, and a segment with no "=" is skipped. The column number
            // is the single character before the last "=", so "column3=5,6" puts 5 at position 1
            // and 6 at position 2 of column 3.
            string[] strColumns = SettingsString.Split(new char[1]{'&'}, StringSplitOptions.RemoveEmptyEntries);
            foreach (string strColumn in strColumns)
            {
                if (strColumn.LastIndexOf("=") >=0)
                {
                    string strWidgets = strColumn.Substring(strColumn.LastIndexOf("=")+1);
                    int iColumnId = Int32.Parse(strColumn.Substring(strColumn.LastIndexOf("=")-1,1));

                    string[] arrWidgets = strWidgets.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    int position=1;
                    foreach (string widget in arrWidgets)
                    {
                        InstalledWidget installedWidget = new InstalledWidget();
                        installedWidget.WidgetID = Int32.Parse(widget);
                        installedWidget.Column = iColumnId;
                        installedWidget.Position = position;
                        InstalledWidgets.Add(installedWidget);
                        position++;
                    }
                }
            }
        }
    }
}
