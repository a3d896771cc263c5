/*
 * Builds the widget catalogue page on first load only; postbacks skip all the work. The user's
 * saved layout and the available-widget XML both come from the preferences provider named in
 * settings. Each available widget is tagged in place with a button class, title, status and button
 * ID according to whether it is required, installed or not installed. The tagged XML is then
 * projected into anonymous objects sorted by title and bound to rptLibraryWidgets, after which
 * WebSessionProxy.OnEndRequest ends the session use for this request.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using MqCenCore;
using MqDashBoard;
using MqUtilsNET;

namespace DashEndpoint
{
    public partial class WidgetLibrary : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                // Same provider resolution as the dashboard page, but with no catch here, so an
                // unknown provider name propagates out of Page_Load.
                var preferences =
                    DashBoardFactory.CreateDashBoardPreferences(
                        (DashBoardProvider)
                            Enum.Parse(typeof (DashBoardProvider),
                                Properties.Settings.Default.DashBoardPreferencesProvider), WebSessionProxy.Get(Context.Request));
                //
                // Grab the configuration of the dashboard, and what is installed currently
                //
                var installedWidgets = new DashBoardLayout(preferences.GetSettingsString()).InstalledWidgets;
                var availableWidgets = preferences.GetAvailableWidgets();

                //
                // Add to the available widgets (which get bound to the repeater on WidgetLibrary)
                // additional element defintions that allow the repeater to determine the 
                // state (i.e. optional? uninstalled? installed?) and botton operation (install, remove) 
                // of each widget.
                //
                foreach (var widgetDefinition in availableWidgets.Descendants("UserWidget"))
                {
                    // IDs are compared as integers, so an XML ID of "07" matches installed
                    // WidgetID 7; a non-numeric ID throws, and located is null for widgets not in
                    // the layout.
                    int iWidgetID = int.Parse(widgetDefinition.Element("ID").Value);
                    var located = installedWidgets.FirstOrDefault(n => n.WidgetID == iWidgetID);

                    // bool.Parse accepts "true" or "false" in any case, with surrounding
                    // whitespace; anything else throws. A non-optional widget is labelled Required
                    // whether or not it is installed.
                    if (!bool.Parse(widgetDefinition.Element("Optional").Value))
                    {
                        widgetDefinition.Add(new XElement("buttonClass", "libWidgetButtonDisabled"));
                        widgetDefinition.Add(new XElement("buttonTitle", "Required"));
                        widgetDefinition.Add(new XElement("Status", "Required"));
                        widgetDefinition.Add(new XElement("buttonID",
                            "ControlWidget" + widgetDefinition.Element("ID").Value));
                    }
                    else
                    {
                        // Each branch adds the same four elements, so the projection below finds
                        // all of them; the button ID joins the prefix and widget ID, e.g. ID 15
                        // gives "ControlWidget15".
                        if (located != null)
                        {
                            widgetDefinition.Add(new XElement("buttonClass", "libWidgetButtonUninstall"));
                            widgetDefinition.Add(new XElement("buttonTitle", "Remove"));
                            widgetDefinition.Add(new XElement("Status", "Remove"));
                            widgetDefinition.Add(new XElement("buttonID",
                                "ControlWidget" + widgetDefinition.Element("ID").Value));
                        }
                        else
                        {
                            widgetDefinition.Add(new XElement("buttonClass", "libWidgetButtonInstall"));
                            widgetDefinition.Add(new XElement("buttonTitle", "Add"));
                            widgetDefinition.Add(new XElement("Status", "Add"));
                            widgetDefinition.Add(new XElement("buttonID",
                                "ControlWidget" + widgetDefinition.Element("ID").Value));
                        }
                    }
                }


                //
                // transform into an anonymous type in preparation for binding to the repeater
                //
                var data = availableWidgets.Descendants("UserWidget")
                    .OrderBy(item => item.Element("Title").Value)
                    .Select(item => new
                    {
                        Title = item.Element("Title").Value,
                        LibraryImage = item.Element("LibraryImage").Value,
                        Description = item.Element("Description").Value,
                        buttonClass = item.Element("buttonClass").Value,
                        buttonTitle = item.Element("buttonTitle").Value,
                        Status = item.Element("Status").Value,
                        buttonID = item.Element("buttonID").Value
                    });


                //
                // bind
                //
                rptLibraryWidgets.DataSource = data.ToList();
                // The bound list was sorted by Title with the current culture's comparison; a
                // widget missing Title, LibraryImage or Description throws during the projection,
                // before anything is bound.
                rptLibraryWidgets.DataBind();


                //
                // clean up
                //
                WebSessionProxy.OnEndRequest(Context.Request);
            }
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
        }
    }
}
