using GSuiteAPI;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// The Google Workspace operations of an integration (its import rule, or the asset it
    /// imported), in the installation's trusted session: each opens the integration's Google
    /// session first, which sends the browser to Google's consent when no token is stored, and
    /// answers with a StandardResponse. Google sign-in (GetLogonInfo) ends on the logon page.
    /// </summary>
    public class GSuiteController : Controller
    {
        public Task<ActionResult> SyncUsers(int id) => Run(id, false, (client, rule, asset) => client.SyncUsers(rule));
        public Task<ActionResult> SyncDevices(int id) => Run(id, false, (client, rule, asset) => client.SyncDevices(rule));
        public Task<ActionResult> SyncOUs(int id) => Run(id, false, (client, rule, asset) => client.SyncOUs(rule));
        public Task<ActionResult> UpdateDevicesInGoogle(int id) => Run(id, false, (client, rule, asset) => client.UpdateDevicesInGoogle(rule));
        public Task<ActionResult> ListFiles(int id) => Run(id, false, (client, rule, asset) => client.DownloadFiles(rule));
        public Task<ActionResult> MoveOU(int id, string ou) => Run(id, true, (client, rule, asset) => Check(client.UpdateOU(asset.DtsRecAsset, ou, rule)));
        public Task<ActionResult> UpdateDevice(AssetRequest device) => Run(device.ID, true, (client, rule, asset) => Check(client.UpdateDevice(device)));

        /// <summary>Uploads the request's file to the folder of Google Drive (none: the root).</summary>
        [HttpPost]
        public Task<ActionResult> UploadFile(int id, string folder)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), Path.GetFileName(Request.Files[0].FileName));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Request.Files[0].SaveAs(path);
            return Run(id, false, (client, rule, asset) => client.UploadFile(rule, path, folder));
        }

        /// <summary>Forgets the integration's Google token, so the next operation asks for consent.</summary>
        public ActionResult Reset(int id)
        {
            return Json(Trusted(session => new GSuiteClient(session).Reset(id)), JsonRequestBehavior.AllowGet);
        }

        /// <summary>The service's call (with a logon token of the installation): the devices' pending actions.</summary>
        public ActionResult ExecutePendingActions()
        {
            if (!SecurityToken.IsValid(Request, new ExternalLogonInfo()))
            {
                return new HttpUnauthorizedResult();
            }
            return Json(Trusted(session => new GSuiteClient(session).ExecutePendingActions(this)), JsonRequestBehavior.AllowGet);
        }

        /// <summary>Signs in the user of a Google ID token (the credential posted by Google sign-in).</summary>
        [HttpPost]
        public ActionResult GetLogonInfo()
        {
            string url = ExternalLogon.GetDefaultLogonURL(Request);
            ExternalLogonInfo info = GSuiteClient.GetLogonInfo(Request);
            if (new ExternalLogon(Request).SignIn(info, out string redirect))
            {
                url += redirect;
            }
            return Redirect(url);
        }

        /// <summary>
        /// Step two of a Google mailbox's mail consent (Oauth2Mail), as MSAuth's is of an Office 365
        /// one: the code for this browser's state exchanged at the token endpoint of the state's
        /// integration with its mail client, the tokens kept on the integration.
        /// </summary>
        public ActionResult Mail_step2(string code, string state)
        {
            ActionResult result = Redirect("/connect/GSuite/NotEnabled.htm");
            int id = 0;
            if (state != null && state == Request.Cookies[MSAuthController.MAIL_STATE_COOKIE]?.Value)
            {
                int.TryParse(state.Split('.')[0], out id);
            }
            Trusted(session =>
            {
                DtsRecord record = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem).Records.GetRecord(id);
                var token = new Chilkat.JsonObject();
                if (record != null && MSAuthController.ExchangeCodeForToken(record.GetFieldValueS(ConfigurationItem.DtsFields.TokenEnd), string.Format(
                        "client_id={0}&client_secret={1}&code={2}&grant_type=authorization_code&redirect_uri={3}",
                        WebUtility.UrlEncode(record.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID)),
                        WebUtility.UrlEncode(record.GetFieldValueS(ConfigurationItem.DtsFields.MailSecret)),
                        WebUtility.UrlEncode(code), WebUtility.UrlEncode(session.PublicURL() + "GSuite/mail_step2/")), token))
                {
                    new Oauth2().SaveToken(token.StringOf("access_token"), token.StringOf("refresh_token"), record);
                    result = Redirect("/connect/Success.html");
                }
            });
            return result;
        }

        private static void Check(bool done)
        {
            if (!done)
            {
                throw new InvalidOperationException("Google did not carry out the operation; see the event log.");
            }
        }

        private static StandardResponse Trusted(Action<MqCensusSessionCore> operation)
        {
            var response = new StandardResponse { Result = false, Message = "The installation's session could not be opened." };
            var session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode))
            {
                operation(session);
                response.Result = true;
                response.Message = "";
                session.CloseSession();
            }
            return response;
        }

        /// <summary>
        /// Opens the Google session of the integration (byAsset: of the asset's), then runs the
        /// operation; off the request's thread, as the client's calls wait on Google's.
        /// </summary>
        private async Task<ActionResult> Run(int id, bool byAsset, Action<GSuiteClient, ImportRule, Asset> operation)
        {
            StandardResponse response = await Task.Run(() =>
            {
                StandardResponse opened = null;
                Trusted(session =>
                {
                    var client = new GSuiteClient(session);
                    ImportRule rule = byAsset ? null : ImportRuleCollection.Get(id, session);
                    Asset asset = null;
                    opened = byAsset ? client.OpenSession(id, out rule, out asset, this) : client.SessionDispatcher.OpenSession(rule, this).Result;
                    if (opened.Result)
                    {
                        try
                        {
                            operation(client, rule, asset);
                        }
                        catch (Exception e)
                        {
                            MqEventLog.LogError(e);
                            opened.Result = false;
                            opened.Message = e.Message;
                        }
                    }
                });
                return opened ?? new StandardResponse { Result = false, Message = "The installation's session could not be opened." };
            });
            return response.Result || string.IsNullOrEmpty(response.Redirect) ? (ActionResult)Json(response, JsonRequestBehavior.AllowGet) : Redirect(response.Redirect);
        }
    }
}
