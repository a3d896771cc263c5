/*
 * Subclasses WidgetUserControl and leaves Page_Load empty, so nothing server-side is added beyond
 * the inherited members.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using MqDashBoard;
using MqUtilsNET;
using MqCenCore;

namespace DashEndpoint.WidgetComponents
{
    public class WidgetQuickLinks : WidgetUserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
   }
}
