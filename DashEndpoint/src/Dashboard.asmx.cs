/*
 * Serves session-enabled web methods that return dashboard chart data and save a user's widget
 * layout. Each data method parses the caller-supplied Provider string into a DashBoardProvider,
 * asks DashBoardFactory for a data provider bound to the request's session from WebSessionProxy,
 * and returns that provider's XElement as XML. The two update methods instead use the provider
 * named in application settings and pass the layout through DashBoardLayout before storing it with
 * SetSettingsString. Every method logs its call, and on failure logs the exception and rethrows it
 * so the caller receives a fault.
 */
using MqCenCore;
using MqDashBoard;
using MqUtilsNET;
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Xml.Linq;
using System.Web.Script.Serialization;

namespace DashEndpoint
{
    /// <summary>
    /// Summary description for Dashboard
    /// </summary>
    [WebService(Namespace = "http://dashboard-vendor.example/webservices/dashboard/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class Dashboard : System.Web.Services.WebService
    {
        /// <summary>
        /// EnableSession exposes the ASP.NET session so WebSessionProxy.Get can attach to it, and
        /// the Xml response format makes script callers receive XML instead of JSON.
        /// </summary>
        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Xml)]
        public XElement GetPercentage(string Provider, string TotalProjectName, int TotalQueryID, string SubsetProjectName,
            int SubsetQueryID)
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx GetPercentage called", MqEventLog.EventLogLevel.Information);
                // Provider comes from the caller: Enum.Parse accepts an exact member name or a
                // numeric string such as "0", even one matching no defined member, and throws
                // ArgumentException otherwise, which is logged and rethrown.
                var dataProvider =
                    DashBoardFactory.CreateDashBoardDataProvider(
                        (DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Provider), WebSessionProxy.Get(Context.Request));
                // All four query arguments pass through unchanged; the calculation belongs to the
                // data provider.
                return dataProvider.GetPercentage(TotalProjectName, TotalQueryID, SubsetProjectName, SubsetQueryID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                throw ex;
            }
        }

        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Xml)]
        public XElement GetCountGroupBy(string Provider, string ProjectName, int QueryID, int GroupByFieldID)
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx GetCountGroupBy called", MqEventLog.EventLogLevel.Information);
                var dataProvider =
                    DashBoardFactory.CreateDashBoardDataProvider(
                        (DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Provider), WebSessionProxy.Get(Context.Request));
                // Same flow as GetPercentage, with a single query and a group-by field ID.
                return dataProvider.GetCountGroupBy(ProjectName, QueryID, GroupByFieldID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Information);
                throw ex;
            }
        }

        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Xml)]
        public XElement GetCountGroupByTop(string Provider, string ProjectName, int QueryID, int GroupByFieldID, int TopRecordsLimit, bool ShowOtherColumn)
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx GetCountGroupByTop called", MqEventLog.EventLogLevel.Information);
                var dataProvider =
                    DashBoardFactory.CreateDashBoardDataProvider(
                        (DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Provider), WebSessionProxy.Get(Context.Request));
                // TopRecordsLimit and ShowOtherColumn are not checked here; zero or negative
                // limits reach the provider as given.
                return dataProvider.GetCountGroupByTop(ProjectName, QueryID, GroupByFieldID, TopRecordsLimit, ShowOtherColumn);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                throw ex;
            }
        }

        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Xml)]
        public XElement GetCount(string Provider, string ProjectName, int QueryID)
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx GetCount called", MqEventLog.EventLogLevel.Information);
                var dataProvider =
                    DashBoardFactory.CreateDashBoardDataProvider(
                        (DashBoardProvider) Enum.Parse(typeof (DashBoardProvider), Provider),
                        WebSessionProxy.Get(Context.Request));
                var returnvalue = dataProvider.GetCount(ProjectName, QueryID);
                // The result's XML text is also written to the event log, so a large result makes
                // a large log entry.
                MqEventLog.LogInformation(returnvalue.ToString(), MqEventLog.EventLogLevel.Information);
                return returnvalue;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw ex;
            }
        }

        [WebMethod(EnableSession = true)]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Xml)]
        public XElement GetData(string Provider, string ProjectName, int QueryID)
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx GetData called", MqEventLog.EventLogLevel.Information);
                var dataProvider =
                    DashBoardFactory.CreateDashBoardDataProvider(
                        (DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Provider), WebSessionProxy.Get(Context.Request));
                // Same flow again; the query's data is returned as the provider shapes it.
                return dataProvider.GetData(ProjectName, QueryID);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                throw ex;
            }
        }

        [WebMethod(EnableSession = true)]
        public void UpdateWidgets(string AddWidgetIDs, string RemoveWidgetIDs)
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx UpdateWidgets called", MqEventLog.EventLogLevel.Information);
                
                // Preferences here use the provider from settings, not one named by the caller.
                var Preferences = DashBoardFactory.CreateDashBoardPreferences((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Properties.Settings.Default.DashBoardPreferencesProvider), WebSessionProxy.Get(Context.Request));
                
                var Layout = new DashBoardLayout(Preferences.GetSettingsString());

                // Removals run before additions, so an ID listed in both strings is removed and
                // then offered to AddWidgets, which also receives the available-widget XML.
                Layout.RemoveWidgets(RemoveWidgetIDs);
                Layout.AddWidgets(AddWidgetIDs, Preferences.GetAvailableWidgets());
                
                // The edited layout is saved only after both edits succeed; an exception in either
                // step skips this write.
                Preferences.SetSettingsString(Layout.GetSettingsString());
            }

            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                throw ex;
            }
        }

        [WebMethod(EnableSession = true)]
        public void UpdateWidgetLocations(string SettingsString)
        {
            try
            {
                MqEventLog.LogInformation("Dashboard.asmx UpdateWidgetLocations called", MqEventLog.EventLogLevel.Information);                
                // The client string is parsed into a DashBoardLayout and re-serialized, so what
                // gets stored is the layout's own output rather than the raw text; if parsing
                // throws, the preferences are never created.
                var Layout = new DashBoardLayout(SettingsString);
                var layoutSettings = Layout.GetSettingsString();

                var Preferences = DashBoardFactory.CreateDashBoardPreferences((DashBoardProvider)Enum.Parse(typeof(DashBoardProvider), Properties.Settings.Default.DashBoardPreferencesProvider), WebSessionProxy.Get(Context.Request));                
                Preferences.SetSettingsString(layoutSettings);
            }

            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Error);
                throw ex;
            }
        }
    }
}
