using System;
using System.Linq;
using System.Xml.Linq;

namespace MqDashBoard
{
    /// <summary>
    /// The counting half of the SQL provider: each custom query returns what the widget shows
    /// (a count, or rows of field text and count), so the grouping is the query's own.
    /// </summary>
    public partial class DashBoardDataProviderSQL
    {
        /// <summary>
        /// Subset count to total count as a whole percentage, rounded as the Census provider
        /// rounds it; 0 when the total is 0.
        /// </summary>
        public XElement GetPercentage(string TotalProjectName, int TotalQueryID, string SubsetProjectName, int SubsetQueryID)
        {
            decimal total = Convert.ToDecimal(ExecuteScalar(GetConnectionString(TotalProjectName), GetCustomQuerySQL(TotalProjectName, TotalQueryID)));
            decimal subset = Convert.ToDecimal(ExecuteScalar(GetConnectionString(SubsetProjectName), GetCustomQuerySQL(SubsetProjectName, SubsetQueryID)));
            int iPercentage = total == 0 ? 0 : (int)decimal.Round(100 * subset / total);
            return new XElement("Data", new XElement("Item", new XElement("Value", iPercentage)));
        }

        public XElement GetCountGroupBy(string ProjectName, int QueryID, int GroupByFieldID)
        {
            return GetData(ProjectName, QueryID);
        }

        /// <summary>
        /// Cut to the TopRecordsLimit largest counts (0: no cut), with the rest summed as "Other"
        /// when asked, as the Census provider does.
        /// </summary>
        public XElement GetCountGroupByTop(string ProjectName, int QueryID, int GroupByFieldID, int TopRecordsLimit, bool ShowOtherColumn)
        {
            XElement XData = GetCountGroupBy(ProjectName, QueryID, GroupByFieldID);
            var items = XData.Elements("Item").OrderByDescending(item => (int)item.Element("Value")).ToList();
            if (TopRecordsLimit == 0 || items.Count <= TopRecordsLimit)
            {
                return XData;
            }
            var XDataTop = new XElement("Data", items.Take(TopRecordsLimit).Select(item =>
                new XElement("Item", new XElement("Value", (int)item.Element("Value")), new XElement("Field", item.Element("Field").Value))));
            if (ShowOtherColumn)
            {
                XDataTop.Add(new XElement("Item", new XElement("Value", items.Skip(TopRecordsLimit).Sum(item => (int)item.Element("Value"))),
                    new XElement("Field", "Other")));
            }
            return XDataTop;
        }
    }
}
