/*
 * Builds the dashboard from the user's widget layout, loading one user control per widget into one
 * of three column placeholders. DrawWidgets resolves the preferences provider named in settings
 * against the request's session, falls back to the configured default layout when nothing is
 * saved, and places widgets in Position order. Template widgets get their IDs, titles and query,
 * field and view IDs from the XML before placement; other paths load as plain user controls.
 * GetContainerWidth reads which columns ended up filled, so it is meaningful only after
 * DrawWidgets has run.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using MqUtilsNET;
using System.Data;
using MqCenCore;
using MqDashBoard;

namespace DashEndpoint
{
    public partial class DashBoard : System.Web.UI.Page
    {
        /// <summary>
        /// Widgets are built on every load, postbacks included, since controls loaded at run time
        /// are not kept between requests.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                MqEventLog.LogInformation("Loading", MqEventLog.EventLogLevel.Information);
                DrawWidgets();
            }

            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }


        //
        // The writing of widget user controls is the responsibility of this and
        // other Census applications.
        //
        public void DrawWidgets()
        {
            try
            {
                // The provider name comes from application settings; if it names no
                // DashBoardProvider member, Enum.Parse throws, the catch below logs it, and the
                // page renders with empty columns.
                var preferences =
                    DashBoardFactory.CreateDashBoardPreferences(
                        (DashBoardProvider)
                            Enum.Parse(typeof (DashBoardProvider),
                                Properties.Settings.Default.DashBoardPreferencesProvider), WebSessionProxy.Get(Context.Request));

                //
                // Check for clean setting.
                //
                if (preferences.GetSettingsString() == "")
                {
                    // An empty string means nothing is saved yet, so the configured default is
                    // stored before installed widgets are requested.
                    preferences.SetSettingsString(Properties.Settings.Default.DashBoardDefaultSettingsString);
                }
                var widgets = preferences.GetInstalledWidgets();

                // Widgets are placed by numeric Position, not document order: positions 3, 1, 2
                // load as 1, 2, 3, which is also their order within a column. A missing or
                // non-integer Position throws from the cast.
                var query = widgets.Descendants("UserWidget").OrderBy(widget => (int) widget.Element("Position"));

                foreach (var WidgetDefintion in query)
                {
                    var path = WidgetDefintion.Element("Path").Value;
                    // The bool cast needs a TemplateWidget element holding an XML boolean such as
                    // true or 1; otherwise the loop stops and later widgets are not drawn.
                    if ((bool) WidgetDefintion.Element("TemplateWidget"))
                    {
                        // The control at this path must derive from WidgetUserControl or the cast
                        // throws; its properties are set before it is added, so they are in place
                        // when the control runs its own load.
                        var newWidget = (WidgetUserControl)Page.LoadControl(path);
                        newWidget.WidgetID = WidgetDefintion.Element("ID").Value;
                        newWidget.WidgetTitle = WidgetDefintion.Element("Title").Value;
                        newWidget.WidgetSubTitle = WidgetDefintion.Element("SubTitle").Value;
                        newWidget.WidgetQueryID = WidgetDefintion.Element("QueryID").Value;
                        newWidget.WidgetSecondaryQueryID = WidgetDefintion.Element("SecondaryQueryID").Value;
                        newWidget.WidgetFieldID = WidgetDefintion.Element("FieldID").Value;
                        newWidget.WidgetViewID = WidgetDefintion.Element("ViewID").Value;
                        // A Column outside 1 to 3 parses fine but matches no placeholder, so the
                        // widget is dropped without error.
                        AddWidgetUserControlToColumn(newWidget, int.Parse(WidgetDefintion.Element("Column").Value));
                    }
                    else
                    {
                        var newControl = Page.LoadControl(path);
                        AddUserControlToColumn((UserControl) newControl,
                            int.Parse(WidgetDefintion.Element("Column").Value));
                    }
                }

                // Reached only when every widget loaded; an exception earlier skips this call.
                WebSessionProxy.OnEndRequest(Context.Request);
            }

            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public void AddUserControlToColumn(UserControl userControl, int Column)
        {
            if (Column == 1)
            {
                phColumn1.Controls.Add(userControl);
            }

            if (Column == 2)
            {
                phColumn2.Controls.Add(userControl);
            }

            if (Column == 3)
            {
                phColumn3.Controls.Add(userControl);
            }
        }

        public void AddWidgetUserControlToColumn(WidgetUserControl userControl, int Column)
        {
            if (Column == 1)
            {
                phColumn1.Controls.Add(userControl);
            }

            if (Column == 2)
            {
                phColumn2.Controls.Add(userControl);
            }

            if (Column == 3)
            {
                phColumn3.Controls.Add(userControl);
            }
        }

        /// <summary>
        /// Adds 500 for the first column and 370 for each other column holding a control: columns 1
        /// and 3 give 870, all three 1240, none 0.
        /// </summary>
        public int GetContainerWidth()
        {
            var containerWidth = 0;

            if (phColumn1.Controls.Count > 0)
            {
                containerWidth = containerWidth + 500;
            }
            if (phColumn2.Controls.Count > 0)
            {
                containerWidth = containerWidth + 370;
            }
            if (phColumn3.Controls.Count > 0)
            {
                containerWidth = containerWidth + 370;
            }

            return containerWidth;
        }

        protected override void OnUnload(EventArgs e)
        {
            MqEventLog.LogInformation("OnUnload dashboard", MqEventLog.EventLogLevel.Information);
            base.OnUnload(e);
        }
    }
}
