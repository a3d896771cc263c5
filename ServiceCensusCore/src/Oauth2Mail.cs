using MqCenCore;
using CyneZo;
using MqUtilsNET;
using System;
using System.Web.Mvc;
using System.Resources;
using System.Web;

namespace ServiceCensusCore
{
    /// <summary>
    /// This is a port from a CSharp class that was tested and working previously, since
    /// .net plays badly with OAUTH, we have to do it at the code, instead of making use of .net Authentication with OAUTH.
    /// This class does a 2-step authentication with the mail service chosen; MailAddr must point to the oAuth server to use
    /// to authenticate.
    /// </summary>
    public partial class Oauth2MailController : Controller
    {
        private MqCenCore.VNProject _project = null;
        private string PublicURL = null;
        private ActionResult _ret = null;

        public Oauth2MailController() : base() {
            // Each controller instance opens its own trusted service session. If opening fails,
            // _project and PublicURL stay null and Phase1 will fail.
            _session = new MqCenCore.MqCensusSessionCore();

            MqCenCore.VNLogonInfoFile logonInfo = new MqCenCore.VNLogonInfoFile(
                MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());

            if (_session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode)) {
                _project = _session.Projects.Get(MqCenCore.VNProject.ProjTemplate.BRAVOVIOMessages);
                if (PublicURL == null) {
                    PublicURL = _session.PublicURL();
                }
            }
        }

        [HttpGetAttribute]
        public ActionResult Phase1(int id, [Bind(Prefix = "ret")] ActionResult ret)
        {
            // _ret holds the fallback result that Phase2 returns, and is replaced once a login
            // redirect has been built.
            if (_ret == null) {
                _ret = ret;
            }

            try {
                MqCenCore.DtsRecord rec = _project.Records.GetRecord(id, false);
                MqCenCore.FieldValueCollection fldVals = rec.GetFieldValues(
                    MqCenCore.ConfigurationItem.DtsFields.MailClientID,
                    MqCenCore.ConfigurationItem.DtsFields.TenantID,
                    MqCenCore.ConfigurationItem.DtsFields.SourceType,
                    MqCenCore.ConfigurationItem.DtsFields.Scope,
                    MqCenCore.ConfigurationItem.DtsFields.AuthEndPoint,
                    MqCenCore.ConfigurationItem.DtsFields.TokenEnd);
                int srcType = fldVals.GetValueL(MqCenCore.ConfigurationItem.DtsFields.SourceType);

                // PublicURL is expected to end with '/', because "MSAuth" or "GSuite" is appended
                // to it directly.
                string redirect_uri = PublicURL;

                string tenant = "";
                string scope = fldVals.GetValueS(MqCenCore.ConfigurationItem.DtsFields.Scope);
                string aud = fldVals.GetValueS(MqCenCore.ConfigurationItem.DtsFields.MailClientID);

                string loginUrl = "";

                if (srcType == (int)MqCenCore.ConfigurationItem.MessageSourceTypes.MS_Office_365) {
                    redirect_uri += "MSAuth";
                    tenant = fldVals.GetValueS(MqCenCore.ConfigurationItem.DtsFields.TenantID);
                    // TokenEnd is used as a format string with the tenant id filled into "{0}".
                    // Its own query part is expected to be followed by the parameters added below.
                    loginUrl = string.Format(fldVals.GetValueS(MqCenCore.ConfigurationItem.DtsFields.TokenEnd), fldVals.GetValueS(MqCenCore.ConfigurationItem.DtsFields.TenantID));
                }
                if (srcType == (int)MqCenCore.ConfigurationItem.MessageSourceTypes.GSuite) {
                    redirect_uri += "GSuite";
                    // "?" is added so the encoded parameters form a query string.
                    loginUrl = fldVals.GetValueS(MqCenCore.ConfigurationItem.DtsFields.AuthEndPoint) + "?";
                }

                // For a source type that is neither Office 365 nor GSuite, the result is PublicURL
                // + "/mail_step2/" and loginUrl stays empty.
                redirect_uri += "/mail_step2/";
                MqEventLog.LogInformation("Tennant:" + tenant + "\n ClientId:" + aud);

                // Without a client id no redirect is built, and the passed-in result is returned
                // unchanged.
                if (!string.IsNullOrEmpty(aud)) {
                    Chilkat.HttpRequest myRequest = new Chilkat.HttpRequest();
                    myRequest.AddParam("client_id", aud);
                    myRequest.AddParam("redirect_uri", redirect_uri);
                    myRequest.AddParam("response_type", "code");
                    myRequest.AddParam("scope", scope);
                    // The record id is sent in the OAuth state, bound to this browser, so step two
                    // can find which integration record started the flow.
                    string st = ServiceCensusCore.Controllers.MSAuthController.MailState(Response, id);
                    myRequest.AddParam("state", st);

                    string url = myRequest.GetUrlEncodedParams();
                    loginUrl += url;

                    MqEventLog.LogInformation("using auth_url:" + loginUrl);
                    ret = new RedirectResult(loginUrl);
                    _ret = ret;
                }
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
            }
            return ret;
        }

        [HttpGetAttribute]
        public ActionResult Phase2(int id, [Bind(Prefix = "ret")] ActionResult ret) {
            // What Phase1 stored on this instance, else what Phase1 gives for the integration on
            // this new request.
            return _ret ?? Phase1(id, ret);
        }
    }
}
