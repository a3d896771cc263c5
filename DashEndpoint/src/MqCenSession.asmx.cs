using System.Web;
using System.Web.Services;

namespace DashEndpoint
{
    /// <summary>
    /// Summary description for MqCenSession
    /// </summary>
    [WebService(Namespace = "http://dashboard-vendor.example/webservices/mqcencoreweb/mqcensession/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class MqCenSession : System.Web.Services.WebService
    {
    }
}
