/*
 * Dashboard data sources that answer widget requests with XML built from project names and query
 * IDs. The census and SQL providers both declare it.
 */
using System.Xml.Linq;

namespace MqDashBoard
{
    public interface IDashBoardDataProvider
    {
        XElement GetPercentage(string TotalProjectName, int TotalQueryID, string SubsetProjectName, int SubsetQueryID);
        XElement GetCountGroupBy(string ProjectName, int QueryID, int GroupByFieldID);
        XElement GetCountGroupByTop(string ProjectName, int QueryID, int GroupByFieldID, int TopRecordsLimit, bool ShowOtherColumn);
        XElement GetCount(string ProjectName, int QueryID);
        XElement GetData(string ProjectName, int QueryID);
    }
}
