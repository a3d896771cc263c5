/*
 * Passes the current ASP.NET session to WebSessionProxy.CloseAll on every load, postbacks
 * included.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DashEndpoint
{
    public partial class KillSession : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            MqCenCore.WebSessionProxy.CloseAll(Session);
        }
    }
}
