/*
 * Turns census query results into the "Data"/"Item" XML that dashboard widgets read. Each public
 * method first maps its project argument through GetProjectName, so callers may pass either a
 * project name or "VIEWID" followed by a view number. The method then opens that project on the
 * shared session, runs a query through MqQueryEngine and flattens the resulting DataSet with
 * DashBoardQueryHelper.GetXMLFromDataSet. GetCountGroupBy delegates to GetCountGroupByTop with no
 * limit. GetPercentage hands the calculation to Metrics instead of the query engine.
 */
using MqCenCore;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using MqUtilsNET;
namespace MqDashBoard
{
    public class DashBoardDataProviderCensus : IDashBoardDataProvider
    {
        /// <summary>
        /// Session supplied by the factory. Every project here is opened on it, so its lifetime
        /// belongs to the caller.
        /// </summary>
        MqCensusSessionCore _session;

        public DashBoardDataProviderCensus(MqCensusSessionCore session)
        {
            _session = session;
        }

        public XElement GetPercentage(string totalProjectName, int totalQueryID, string subsetProjectName, int subsetQueryID)
        {
            totalProjectName = GetProjectName(totalProjectName);
            subsetProjectName = GetProjectName(subsetProjectName);
            // Metrics receives the subset pair first and the total pair second. decimal.Round with
            // no mode rounds halves to even, so 42.5 becomes 42 and 43.5 becomes 44 before the
            // cast.
            int iPercentage = (int)decimal.Round(new Metrics(_session).GetPercentage(subsetProjectName, subsetQueryID, totalProjectName, totalQueryID));
            // The result is a single Item holding only a Value, for example
            // <Data><Item><Value>42</Value></Item></Data>.
            XElement XData = new XElement("Data");
            XElement XItem = new XElement("Item",
                        new XElement("Value", iPercentage));
            XData.Add(XItem);
            return XData;
        }

        public XElement GetCountGroupBy(string ProjectName, int QueryID, int GroupByFieldID)
        {
            ProjectName = GetProjectName(ProjectName);

            // A limit of 0 makes GetCountGroupByTop return every group in query order, with no
            // sorting and no "Other" item.
            XElement XData = GetCountGroupByTop(ProjectName, QueryID, GroupByFieldID, 0, false);

            return XData;
        }

        public XElement GetCountGroupByTop(string ProjectName, int QueryID, int GroupByFieldID, int TopRecordsLimit, bool ShowOtherColumn)
        {

            ProjectName = GetProjectName(ProjectName);
            VNProject project = _session.OpenProject(ProjectName, false);
            MqQueryEngine queryEngine = new MqQueryEngine(project);

            // The single-element array names the one field the query is run against.
            int[] iFieldIDs = new int[1] { GroupByFieldID };
            DataSet dsMainCount = queryEngine.GetQueryDataSet(QueryID, iFieldIDs, QueryStyle.DataEntry);

            XElement XData = DashBoardQueryHelper.GetXMLFromDataSet(dsMainCount);

            // Worked example: counts 10, 8, 5, 3 and 1 with a limit of 3 give items 10, 8 and 5,
            // plus an "Other" item of 4 when ShowOtherColumn is set. With a limit of 5 or more,
            // XData is returned as it came from the query.
            if (TopRecordsLimit != 0)
            {
                int itemCount = XData.Descendants("Item").Count();
                int otherCount = 0;

                if (itemCount > TopRecordsLimit)
                {
                    XElement XDataTop = new XElement("Data");

                    // Every Value must parse as an int, both for this ordering and for the Other
                    // sum. orderedData is deferred, so Take and Skip each evaluate the sort again.
                    var orderedData = from item in XData.Descendants("Item")
                                      orderby (int)item.Element("Value") descending
                                      select item;

                    foreach (var n in orderedData.Take(TopRecordsLimit))
                    {
                        // Items are copied into a new Data element rather than moved, so XData
                        // itself is left untouched.
                        XElement XItem = new XElement("Item",
                                            new XElement("Value", (int)n.Element("Value")),
                                            new XElement("Field", n.Element("Field").Value));
                        XDataTop.Add(XItem);
                    }

                    if (ShowOtherColumn == true)
                    {
                        otherCount = orderedData.Skip(TopRecordsLimit).Sum(n => (int)n.Element("Value"));
                        XElement XItem = new XElement("Item",
                                                new XElement("Value", otherCount),
                                                new XElement("Field", "Other"));
                        XDataTop.Add(XItem);
                    }
                    return XDataTop;
                }
            }
            return XData;
        }

        public XElement GetData(string ProjectName, int QueryID)
        {
            ProjectName = GetProjectName(ProjectName);
            // Unlike GetCountGroupByTop, no grouping field is given (ID 0) and the DataText query
            // style is used.
            int[] iFieldIDs = new int[1] { 0 };

            VNProject project = _session.OpenProject(ProjectName, false);
            MqQueryEngine queryEngine = new MqQueryEngine(project);
            DataSet dsMainCount = queryEngine.GetQueryDataSet(QueryID, iFieldIDs, QueryStyle.DataText);

            XElement XData = DashBoardQueryHelper.GetXMLFromDataSet(dsMainCount);

            return XData;
        }

        public XElement GetCount(string ProjectName, int QueryID)
        {
            DataSet dsCount = null;

            try
            {
                ProjectName = GetProjectName(ProjectName);

                int[] iFieldIDs = new int[1] { 0 };

                // GetCount is the only method in this class that calls CloseProject afterwards.
                // The others leave the project open on the session.
                VNProject project = _session.OpenProject(ProjectName, false);
                MqQueryEngine queryEngine = new MqQueryEngine(project);
                dsCount = new DataSet();
                dsCount = queryEngine.GetQueryDataSet(QueryID, iFieldIDs, QueryStyle.Count);

                _session.CloseProject();
            }
            catch (System.Exception ex)
            {
                // Any failure in opening or querying is logged here and not rethrown.
                MqEventLog.LogError(ex);
            }

            XElement XData = DashBoardQueryHelper.GetXMLFromDataSet(dsCount);

            return XData;
        }

        /// <summary>
        /// Accepts "VIEWID" plus a number in any letter case. For example, "ViewID12" loads view 12
        /// and returns its project's name. int.Parse throws when the suffix is not a plain integer.
        /// An unknown view returns the input unchanged, and plain project names pass through
        /// untouched.
        /// </summary>
        private string GetProjectName(string projectNameOrView)
        {
            string projectName = projectNameOrView;

            if (projectNameOrView.ToUpper().StartsWith("VIEWID"))
            {
                int viewID = int.Parse(projectNameOrView.Substring("VIEWID".Length));
                WebView view = new WebViewsManager(_session).GetView(viewID);

                if (view != null)
                {
                    projectName = view.Project.Name;
                }
            }
            return projectName;
        }
    }
}
