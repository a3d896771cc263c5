/*
 * Keeps dashboard preferences without a database. The widget catalogue is VAMWidgets.xml, resolved
 * against the current request, and the layout string lives in a browser cookie.
 * GetInstalledWidgets loads the catalogue into a DataTable and parses the cookie's layout. It then
 * emits each catalogue widget that the layout places, with its column, its position and any
 * template settings.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace MqDashBoard
{
    public class DashBoardPreferencesXML : IDashBoardPreferences
    {
        public XElement GetAvailableWidgets()
        {
            return XElement.Load(HttpContext.Current.Server.MapPath("VAMWidgets.xml"));
        }

        private DataTable XElementToDataTable(XElement element)
        {
            DataSet dsResult = new DataSet();
            // Round-trips the XML through text so ReadXml can infer a schema; only the first
            // inferred table is returned.
            dsResult.ReadXml(new StringReader(element.ToString()));
            return dsResult.Tables[0];
        }
        
        public XElement GetInstalledWidgets()
        {
            DataTable dsAllowedWidgets = XElementToDataTable(GetAvailableWidgets());

            XElement XInstalledWidgets = new XElement("UserWidgets");

            DashBoardLayout layout = new DashBoardLayout(GetSettingsString());

            foreach (DataRow w in dsAllowedWidgets.Rows)
            {
                // Columns are read by position, so each catalogue entry must list ID, Title,
                // Height, Path and LibraryImage first and in that order.
                int widgetID = Int32.Parse(w[0].ToString());
                var userWidget = layout.InstalledWidgets.FirstOrDefault(n => n.WidgetID == widgetID);
                if (userWidget != null)
                {
                    XElement XInstalledWidget = new XElement("UserWidget",
                                                    new XElement("ID", w[0]),
                                                    new XElement("Title", w[1]),
                                                    new XElement("Height", w[2]),
                                                    new XElement("Path", w[3]),
                                                    new XElement("LibraryImage", w[4]),
                                                    new XElement("Column", userWidget.Column),
                                                    new XElement("Position", userWidget.Position));
                    XInstalledWidget.Add(TemplateWidgetElements(w));

                    XInstalledWidgets.Add(XInstalledWidget);
                }
            }
            return XInstalledWidgets;
        }

        /// <summary>
        /// TemplateWidget (false when the catalogue does not say) and the template widget's
        /// settings the catalogue gives, which the page reads for a template widget.
        /// </summary>
        private static XElement[] TemplateWidgetElements(DataRow w)
        {
            var names = new[] { "SubTitle", "QueryID", "SecondaryQueryID", "FieldID", "ViewID" };
            // A missing column gives false. A present one must read "true" or "false", in any
            // letter case, or bool.Parse throws.
            bool template = w.Table.Columns.Contains("TemplateWidget") && bool.Parse(w["TemplateWidget"].ToString());
            // Each optional setting is emitted only when the catalogue has that column, and
            // TemplateWidget always comes last.
            return names.Where(n => w.Table.Columns.Contains(n)).Select(n => new XElement(n, w[n]))
                .Concat(new[] { new XElement("TemplateWidget", template) }).ToArray();
        }

        public void SetSettingsString(string SettingsString)
        {
            // The whole layout string is the cookie value. The browser sends it back with later
            // requests, where GetSettingsString reads it.
            HttpCookie AppCookie = new HttpCookie("MqDashBoardXMLSettingsString", SettingsString);

            // Set the Expiration date.
            AppCookie.Expires = DateTime.Now.AddYears(1);

            // Add the cookie.
            HttpContext.Current.Response.Cookies.Add(AppCookie);
        }

        public string GetSettingsString()
        {
            // No cookie yet means an empty layout string, which parses to no placed widgets.
            if (HttpContext.Current.Request.Cookies["MqDashBoardXMLSettingsString"] == null)
            {
                return "";
            }
            return HttpContext.Current.Request.Cookies["MqDashBoardXMLSettingsString"].Value;
        }
    }
}
