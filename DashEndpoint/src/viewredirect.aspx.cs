using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using MqCenCore;
using MqUtilsNET;
using MqDashBoard;

namespace DashEndpoint
{
    /// <summary>
    /// Looks up a saved view's URL and sends the browser there with a permanent redirect; a view
    /// that has none answers 404 Not Found.
    /// </summary>
    public class viewredirect : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Read in the view ID from the query string:
            
            var ViewID = Request.QueryString["ViewID"];
            int queryID = 0;
            if (Request.QueryString["QueryID"] != null)
            {
                // Used only when a QueryID is present; otherwise 0 is passed.
                queryID = MqCenUtils.IfNullL(Request.QueryString["QueryID"]);
            }

            // Lookup the view URL with the given ID:
            string viewURL = GetViewURL(ViewID, queryID);

            // Redirect to the view URL:
            if (viewURL == "")
            {
                Response.StatusCode = 404;
                return;
            }
            Response.RedirectPermanent(viewURL);
        }

        /// <summary>
        /// Returns an empty string when ViewID is blank, is 0, or fails to parse, or when the
        /// lookup throws.
        /// </summary>
        private string GetViewURL(string ViewID, int queryID)
        {
            string url = "";

            try
            {
                MqCensusSessionCore webSession = WebSessionProxy.Get(Request);

                //
                // Pull out the URL.
                //
                if (!String.IsNullOrWhiteSpace(ViewID))
                {
                    int ViewIDInt = int.Parse(ViewID);

                    if (ViewIDInt != 0)
                    {
                        url = new WebViewsManager(webSession).GetViewURL(ViewIDInt, queryID);
                    }
                }
            }

            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return url;
        }
    }
}
