/*
 * Flattens the first table of a DataSet into <Data> XML. A two-column row becomes an Item with
 * Value from the second cell and Field from the first; for example, ("North", 12) gives Value 12
 * and Field North. A one-column row becomes an Item with only a Value, and rows of any other width
 * are dropped.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Data;

namespace MqDashBoard
{
    public static class DashBoardQueryHelper
    {
        public static XElement GetXMLFromDataSet(DataSet dataSet)
        {
            XElement XData = new XElement("Data");

            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                // A null or whitespace label in the first cell skips the row entirely.
                if (row.ItemArray.Count() == 2 && !string.IsNullOrWhiteSpace(row[0].ToString()))
                {
                    XElement XItem = new XElement("Item",
                        new XElement("Value", row[1]),
                        new XElement("Field", row[0]));
                    XData.Add(XItem);
                }
                if (row.ItemArray.Count() == 1)
                {
                    XElement XItem = new XElement("Item",
                        new XElement("Value", row[0])
                        );
                    XData.Add(XItem);
                }
            }
            return XData;
        }
    }
}
