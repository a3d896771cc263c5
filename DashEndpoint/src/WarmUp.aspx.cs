/*
 * Answers a request with the Windows account name the current thread runs under, translated from
 * its SID to an NTAccount; any failure in that lookup is logged and the response stays empty.
 */
using MqUtilsNET;
using System;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace DashEndpoint
{
    public class WarmUp : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                MqEventLog.LogError("WarmUp.aspx initiated");

                string UserID = WindowsIdentity.GetCurrent().User.Translate(typeof(System.Security.Principal.NTAccount)).Value; 
                Response.Write("Dashboard running as " + UserID);

            }

            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }
}
