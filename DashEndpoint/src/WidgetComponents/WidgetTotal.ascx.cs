/*
 * A WidgetUserControl subclass whose empty Page_Load adds no server-side behavior of its own.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using MqDashBoard;
using MqUtilsNET;

namespace DashEndpoint.WidgetComponents
{
    public class WidgetTotal : WidgetUserControl
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
