/*
 * Runs the Microsoft sign-in and OAuth consent flows for the census service. It reports whether
 * Microsoft sign-in is enabled, turns an authenticated user's claims into an application logon
 * redirect, signs out of every OWIN authentication type and starts the device and user
 * synchronization. Mail consent takes two requests: Mail sends the browser to the tenant's
 * authorize endpoint with a state value also stored in a cookie, and Mail_step2 checks that state,
 * exchanges the returned code through ExchangeCodeForToken and stores the tokens with SaveToken.
 * SetupAuthentication instead gets an app-only Graph token with GetUDIToken. Each entry point
 * opens its own trusted session from the service logon info file, and any failure is logged and
 * ends on the NotEnabled page.
 */
using System;
using System.Net;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Owin;
using Microsoft.Owin.Extensions;
using Chilkat;
using Google.Apis.Util;
using Microsoft.Owin.Security.OpenIdConnect;
using System.IdentityModel.Claims;
using CyneZo;
using MqCenCore;
using MqUtilsNET;
using Azure.Identity;
using System.Runtime.InteropServices.ComTypes;
using System.Web.Http.Routing;
using RecordImporter;
using Azure.Core;
using MqRulesNET;
using Microsoft.IdentityModel.Protocols;
using ServiceCensusCore.RequestResponseEntities;
using Newtonsoft.Json.Linq;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// Applies to every action without AllowAnonymous, so GetIdentity, LogOut and GetUser answer
    /// only authenticated requests.
    /// </summary>
    [System.Web.Mvc.Authorize]
    public class MSAuthController : Controller
    {
        public const string LOGON_TYPE_PARAMETER = "LogonType";
        public const string USER_NAME_PARAMETER = "UserName";
        /// <summary>
        /// The authority comes from AZURE_AUTHORITY_HOST when that is set, otherwise the public
        /// cloud login host; the value is concatenated directly, so it must end with a slash. {0}
        /// receives the tenant ID, and callers append "authorize" or "token": tenant "abc" gives
        /// ".../abc/oauth2/v2.0/token".
        /// </summary>
        private static readonly string MICROSOFT_LOGIN = (Environment.GetEnvironmentVariable("AZURE_AUTHORITY_HOST") ?? "https://login.microsoftonline.com/") + "{0}/oauth2/v2.0/";
        /// <summary>
        /// MailState writes this cookie and Mail_step2 reads it, so the two must use the same name.
        /// </summary>
        internal const string MAIL_STATE_COOKIE = "MailState";

        /// <summary>
        /// The OAuth state of a mail consent: the integration's ID and a random part, kept in a cookie
        /// of the browser that asks, so that step two takes only that browser's answer.
        /// </summary>
        internal static string MailState(HttpResponseBase response, int id)
        {
            // Format is "<id>.<32 hex digits>"; id 7 gives "7." followed by the GUID without
            // hyphens. Mail_step2 recovers the id from the text before the first dot.
            string state = id + "." + Guid.NewGuid().ToString("N");
            // No expiry is set, so this is a session cookie. Starting a new consent in the same
            // browser overwrites it, so only the most recent consent's answer is accepted.
            response.Cookies.Add(new HttpCookie(MAIL_STATE_COOKIE, state) { HttpOnly = true });
            return state;
        }

        /// <summary>
        /// This method is used to exchange an Authorization Grant Code for a Security Token.
        /// </summary>
        /// <param name="uri">The URL used for exchanging the authorization grant code for an security token.</param>
        /// <param name="body">http body request.</param>
        /// <param name="jsonToken">The JSON object that receives the token response.</param>
        /// <returns>Returns the <see cref="true"/> if the token is created successfully else <see cref="false"/></returns>
        internal static bool ExchangeCodeForToken(string uri, string body, Chilkat.JsonObject jsonToken)
        {
            // Stays false on every failure path. GetResponse throws WebException for error status
            // codes, so an HTTP error also lands in the catch and yields false.
            bool retValue = false;
            try
            {
                MqEventLog.LogInformation("mail_step3: start :", MqEventLog.EventLogLevel.Information);
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(uri);
                webRequest.Method = "POST";
                webRequest.Accept = "application/json";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = body.Length;

               // Writes the caller's already form-encoded body as the POST payload; closing the
               // writer flushes it before the response is requested.
               using (var streamWriter = webRequest.GetRequestStream())
                {
                    var writer = new System.IO.StreamWriter(streamWriter);
                    writer.Write(body);
                    writer.Close();
                }

                HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.GetResponse();
                MqEventLog.LogInformation("Mail_step3:request response code:" + httpWebResponse.StatusCode, MqEventLog.EventLogLevel.Information);

                using (var stream = httpWebResponse.GetResponseStream())
                {
                    var reader = new System.IO.StreamReader(stream);
                    var resultText = reader.ReadToEnd();
                    reader.Close();
                    // Parse JSON data into the JsonObject
                   jsonToken.Load(resultText);

                }

                // Success is judged only by the presence of access_token, so a well-formed JSON
                // error body still returns false.
                retValue = jsonToken.HasMember("access_token");
                MqEventLog.LogInformation("mail_step3:jsonToken" + (retValue ? " received" : " missing"), MqEventLog.EventLogLevel.Information);

            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
                retValue = false;
            }
            return retValue;
        }
        // GET: Sync
        [System.Web.Mvc.AllowAnonymous]
        [System.Web.Mvc.HttpGet]
        public async Task<StandardResponse> Sync()
        {
            // Starts as success. Result becomes false only when SyncAll reports failure; a session
            // that cannot be opened, or an exception, still returns the "Sync Done" response.
            StandardResponse contentResult = new StandardResponse() { Result = true, Redirect = "/", Message = "Sync Done" };

            try
            {
                MqEventLog.LogInformation("Synchronizing devices or users for Azure.", MqEventLog.EventLogLevel.Verbose);
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfoFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                // Opens a trusted session from the service logon info file, the same pattern Mail,
                // Mail_step2 and SetupAuthentication use; if it does not open, nothing is
                // imported.
                if (session.OpenTrustedSession(logonInfoFile.User, logonInfoFile.CenSessionFile, MqCenCore.Database.AuthenticationCode))
                {
                    AzureImporter importer = new AzureImporter(session);
                    if (!importer.SyncAll())
                    {
                        contentResult.Result = false;
                        contentResult.Message = "error on SyncAll";
                    }
                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception, MqEventLog.EventLogLevel.Information);
            }

            return contentResult;
        }
        [System.Web.Mvc.AllowAnonymous]
        [System.Web.Mvc.HttpGet]
        public async Task<ActionResult> SyncAll()
        {
            // Sends Sync's response as JSON, and AllowGet lets a plain GET receive it.
            StandardResponse contentResult = await Sync();

            return Json(contentResult, JsonRequestBehavior.AllowGet);
        }
        public RedirectResult GetIdentity()
        {
            // Stays empty if an exception happens before the default logon URL is read, in which
            // case the redirect goes to an empty URL.
            string url = "";
            MqEventLog.LogInformation("MSAuthController.GetIdentity, starting", MqEventLog.EventLogLevel.Verbose);
            try
            {
                MqEventLog.LogInformation("Context", MqEventLog.EventLogLevel.Verbose);
                var ctx = this.HttpContext.GetOwinContext();
                MqEventLog.LogInformation("ExternalLogon", MqEventLog.EventLogLevel.Verbose);
                url = ExternalLogon.GetDefaultLogonURL(this.HttpContext.Request);

                // A non-claims identity makes this null, and the null-conditional lookups then
                // leave every name below null instead of throwing.
                var claimIdentity = this.User.Identity as ClaimsIdentity;
                ViewBag.Name = claimIdentity?.FindFirst("name")?.Value;
                MqEventLog.LogInformation("After the Claims", MqEventLog.EventLogLevel.Verbose);
                ExternalLogonInfo info = new ExternalLogonInfo();
                // Reads the name claim by its full claim-type URI, which is a different claim from
                // the short "name" claim used for ViewBag.Name.
                info.UserName = claimIdentity?.FindFirst(System.IdentityModel.Claims.ClaimTypes.Name)?.Value;
                MqEventLog.LogInformation("logininfo:" + info.UserName, MqEventLog.EventLogLevel.Verbose);
                ViewBag.Username = info.UserName;
                MqEventLog.LogInformation("MSAuthController.GetIdentity, User Name found in identity claim:" + ViewBag.Name + ", :" + ViewBag.UserName, MqEventLog.EventLogLevel.Verbose);
                ViewBag.Subject = claimIdentity?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;
                ExternalLogon login = new ExternalLogon(this.Request);
                // On a successful sign-in, the returned suffix is appended to the default logon
                // URL; otherwise the user goes to the default logon URL alone.
                if (login.SignIn(info, out string redirect))
                {
                    url = url + redirect;

                }

            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
            }

            //note Redirect is diferent from view
            return Redirect(url);
        }  

        [System.Web.Mvc.AllowAnonymous]
        public bool IsEnabled()
        {
            bool retValue = false;
            try
            {

                // Only a stored value of exactly 1 enables the feature. Any other value, or an
                // exception while reading it, returns false.
                int authEnable = MqCenUtils.IfNullL(GlobalVariables.Variables[MqCenCore.ConfigurationItemManager.Setting.MsAuthEnabled.ToString()]);
                MqEventLog.LogInformation("MSAuthController.IsEnabled Getting Azure Auth enabled:" + authEnable, MqEventLog.EventLogLevel.Verbose);

                retValue = (authEnable == 1);
            }
            catch (Exception exception)
            {

                MqEventLog.LogError(exception);

            }
            return retValue;
        }
        [System.Web.Mvc.AllowAnonymous]
        public bool IsAuthenticated()
        {
            return this.Request.IsAuthenticated;
        }
        public void LogOut()
        {
            // Sign-out covers every authentication type registered in the OWIN pipeline, not a
            // fixed list.
            var ctx = this.Request.GetOwinContext();
            var cookies = ctx.Request.Cookies;

            // Sign out any authentication middleware registered into the pipeline that supports sign out (typically this
            // includes OAuth as well as the application cookie middleware)
            ctx.Authentication.SignOut(ctx.Authentication.GetAuthenticationTypes().Select(o => o.AuthenticationType).ToArray());

        }

        [System.Web.Mvc.HttpGet]
        [System.Web.Mvc.AllowAnonymous]
        public ActionResult Mail(int id)
        {
            //step1

            //try to get configuration item
            MqEventLog.LogInformation("Starting mail", MqEventLog.EventLogLevel.Information);

            // Default outcome: a redirect to the NotEnabled page. It is kept when the session
            // fails, the client or tenant ID is empty, or an exception occurs.
            StandardResponse contentResult = new StandardResponse() { Result = false, Redirect = "/connect/AzureAD/NotEnabled.htm", Message = "See event log for more information." };
            ActionResult retValue = Redirect(contentResult.Redirect);

            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfoFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logonInfoFile.User, logonInfoFile.CenSessionFile, MqCenCore.Database.AuthenticationCode))
                {
                    var publicUrl = session.PublicURL();
                    // A public URL that already contains "connect" is used unchanged; otherwise a
                    // slash is added if needed, then "connect/", so "host" becomes
                    // "host/connect/". Mail_step2 repeats this rule, so both steps produce the
                    // same redirect URI.
                    if (!publicUrl.Contains("connect"))//legacy we dont want double connects. 
                    {
                        if (!publicUrl.EndsWith("/"))
                        {
                            publicUrl += "/";
                        }
                        publicUrl += "connect/";
                    }

                    var project = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
                    var configItem = project.Records.GetRecord(id);

                    MqEventLog.LogInformation("I got the ConfigurationItem:" + configItem.ID, MqEventLog.EventLogLevel.Verbose);
                    var fields = configItem.GetFieldValues(ConfigurationItem.DtsFields.MailClientID, ConfigurationItem.DtsFields.TenantID);
                    // The token request in Mail_step2 must send exactly this redirect URI, and it
                    // builds it the same way.
                    string redirectUrl = publicUrl + "MSAuth/mail_step2/";

                    var clientID = fields.GetValueS(ConfigurationItem.DtsFields.MailClientID);
                    var tennant = fields.GetValueS(ConfigurationItem.DtsFields.TenantID);

                    MqEventLog.LogInformation("Tennant:" + tennant + "\n ClientId:" + clientID, MqEventLog.EventLogLevel.Verbose);
                    // Both the mail client ID and the tenant ID must be present; without them the
                    // browser is sent to the NotEnabled page.
                    if (!string.IsNullOrEmpty(clientID) && !string.IsNullOrEmpty(tennant))
                    {
                        Chilkat.HttpRequest httpRequest = new Chilkat.HttpRequest();
                        httpRequest.AddParam("client_id", clientID);
                        httpRequest.AddParam("redirect_uri", redirectUrl);
                        httpRequest.AddParam("response_type", "code");

                        // Besides mail access, offline_access is requested so that the token
                        // response includes a refresh token, which SaveToken stores.
                        httpRequest.AddParam("scope", "openid profile offline_access https://outlook.office.com/IMAP.AccessAsUser.All  https://outlook.office.com/SMTP.Send");
                        // Sets the cookie on this same response, so the browser holds it before it
                        // follows the redirect and comes back to step 2.
                        var state = MailState(Response, id);

                        httpRequest.AddParam("state", state);

                        // Chilkat URL-encodes the parameters, and the tenant fills the {0} of
                        // MICROSOFT_LOGIN to form the authorize endpoint.
                        var auth_url = string.Format(MICROSOFT_LOGIN, fields.GetValueS(ConfigurationItem.DtsFields.TenantID)) + "authorize?" + httpRequest.GetUrlEncodedParams();
                        MqEventLog.LogInformation("using auth_url:" + auth_url, MqEventLog.EventLogLevel.Verbose);

                        retValue = Redirect(auth_url);
                    }

                }
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
            }


            return retValue;
        }
        [System.Web.Mvc.HttpGet]
        [System.Web.Mvc.AllowAnonymous]
        public ActionResult Mail_step2()
        {
            //step2
            MqEventLog.LogInformation("Starting mail2", MqEventLog.EventLogLevel.Verbose);
            StandardResponse contentResult = new StandardResponse() { Result = false, Redirect = "/connect/AzureAD/NotEnabled.htm", Message = "See event log for more information." };

            ActionResult retValue = Redirect(contentResult.Redirect);
            try
            {
                //get the state

                int id = 0;
                string stateString = "";
                // The id stays 0 unless a state arrives and exactly equals the cookie value. A
                // state of "7.…" with a matching cookie gives id 7; a mismatch, a missing cookie
                // or a non-numeric prefix leaves 0, and only the NotEnabled redirect follows.
                if (!string.IsNullOrEmpty(this.Request["state"]))
                {
                    stateString = this.Request["state"];
                    if (stateString == this.Request.Cookies[MAIL_STATE_COOKIE]?.Value)
                    {
                        int.TryParse(stateString.Split('.')[0], out id);
                    }
                    MqEventLog.LogInformation("State:" + stateString + " id:" + id, MqEventLog.EventLogLevel.Verbose);
                }

                if (id > 0)
                {


                    MqCensusSessionCore session = new MqCensusSessionCore();
                    VNLogonInfoFile logonInfoFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    if (session.OpenTrustedSession(logonInfoFile.User, logonInfoFile.CenSessionFile, MqCenCore.Database.AuthenticationCode))
                    {
                        // Uses the same "connect" rule as Mail so the redirect_uri matches the one
                        // sent to the authorize endpoint.
                        var publicUrl = session.PublicURL();
                        if (!publicUrl.Contains("connect"))//legacy we dont want double connects. 
                        {
                            if (!publicUrl.EndsWith("/"))
                            {
                                publicUrl += "/";
                            }
                            publicUrl += "connect/";
                        }

                        var project = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
                        var configItem = project.Records.GetRecord(id);

                        MqEventLog.LogInformation("I got the ConfigurationItem:" + configItem.ID, MqEventLog.EventLogLevel.Verbose);
                        // The mail secret is read here, and only here, because it is needed solely
                        // for the code exchange.
                        var fields = configItem.GetFieldValues(ConfigurationItem.DtsFields.MailClientID, ConfigurationItem.DtsFields.MailSecret, ConfigurationItem.DtsFields.TenantID);
                        var jsonToken = new Chilkat.JsonObject();
                        // Without a code in the request there is no exchange, and the default
                        // NotEnabled redirect is returned.
                        if (!string.IsNullOrEmpty(this.Request.Params["code"]))
                        {
                            var code = this.Request["code"];
                            string redirectUrl = publicUrl + "MSAuth/mail_step2/";
                            // Every value is URL-encoded so that characters in the secret or code
                            // cannot break the form body.
                            var formurlEncodedBody = string.Format(
                                        "client_id={0}&client_secret={1}&code={2}&grant_type=authorization_code&redirect_uri={3}&access_type=offline",
                                            WebUtility.UrlEncode(fields.GetValueS(ConfigurationItem.DtsFields.MailClientID)),
                                            WebUtility.UrlEncode(fields.GetValueS(ConfigurationItem.DtsFields.MailSecret)),
                                            WebUtility.UrlEncode(code),
                                            WebUtility.UrlEncode(redirectUrl));


                            string authUri = string.Format(MICROSOFT_LOGIN, fields.GetValueS(ConfigurationItem.DtsFields.TenantID)) + "token";
                            MqEventLog.LogInformation("mail_step2: Now sending to step3 uri:" + authUri, MqEventLog.EventLogLevel.Information);
                            // On success, SaveToken writes the tokens into the AccessToken field
                            // and normally switches the redirect to the Success page; on failure
                            // the default redirect remains.
                            if (ExchangeCodeForToken(authUri, formurlEncodedBody, jsonToken))
                            {
                                MqEventLog.LogInformation("Step3 ok, now starting to save, sendingid:" + id, MqEventLog.EventLogLevel.Information);

                                retValue = this.SaveToken(id, jsonToken, project, contentResult);
                            }
                            // Runs whether or not the exchange succeeded. Its outcome is only
                            // logged and never changes the redirect.
                            Oauth2 oAuth2 = new Oauth2();
                            oAuth2.RefreshToken(configItem, true);
                            MqEventLog.LogInformation("mail_step2 new token:" + (string.IsNullOrEmpty(oAuth2.GetToken()) ? "none" : "received"), MqEventLog.EventLogLevel.Information);

                        }



                    }


                  
                    }
                }
                catch (Exception exception)
                {
                    MqEventLog.LogError(exception);
                }

            return retValue;

        }

        public string GetUser()
        {
            var authentication = this.Request.GetOwinContext().Authentication;
            // Returns the OWIN user's name; the class-level Authorize means an authenticated user
            // is expected here.
            return authentication.User.Identity.Name;
        }

        [System.Web.Mvc.HttpGet]
        [System.Web.Mvc.AllowAnonymous]
        public async Task<ActionResult> SetupAuthentication(int id)
        {
            MqEventLog.LogInformation("Starting SetupAuth", MqEventLog.EventLogLevel.Information);

            StandardResponse contentResult = new StandardResponse() { Result = false, Redirect = "/connect/AzureAD/NotEnabled.htm", Message = "See event log for more information." };

            ActionResult retValue = Redirect(contentResult.Redirect);
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfoFile = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logonInfoFile.User, logonInfoFile.CenSessionFile, MqCenCore.Database.AuthenticationCode))
                {

                    var project = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItem);
                    var configItem = project.Records.GetRecord(id);
                    // Both client IDs are fetched, but only ClientID is checked below.
                    var fieldValues = configItem.GetFieldValues(ConfigurationItem.DtsFields.MailClientID, ConfigurationItem.DtsFields.ClientID);
                    var clientID = fieldValues.GetValueS(ConfigurationItem.DtsFields.ClientID);
                    MqEventLog.LogInformation("I got the ConfigurationItem:" + configItem.ID + " and the ClientID:" + clientID, MqEventLog.EventLogLevel.Verbose);

                    // Short-circuit evaluation means a token is requested only when a client ID is
                    // present.
                    if (!string.IsNullOrEmpty(clientID) && GetUDIToken(configItem, out AccessToken token))
                    {
                        // Stores the app-only token in the Configuration field rather than
                        // AccessToken, and sends the browser to the PM manage page on success.
                        retValue = SaveToken(id, token, project, contentResult, ConfigurationItem.DtsFields.Configuration);

                    }

                }
                MqEventLog.LogInformation("SetupAuth Finished", MqEventLog.EventLogLevel.Information);
            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
            }


            return retValue;

        }

        #region PrivateMethods

        ActionResult SaveToken(int id, Azure.Core.AccessToken mToken, VNProject project, StandardResponse contentResult)
        {

            // Defaults the destination field to AccessToken for Azure tokens.
            return SaveToken(id, mToken, project, contentResult, ConfigurationItem.DtsFields.AccessToken);
        }

        ActionResult SaveToken(int id, Chilkat.JsonObject token, VNProject project, StandardResponse contentResult)
        {

            DeclaredDtsField whereTosave = ConfigurationItem.DtsFields.AccessToken;
            
            ActionResult retValue = null;
            try
            {
              
                // The record updated is the DtsRecord of the import rule looked up with the same
                // id as the configuration item.
                ImportRule importRule = ImportRuleCollection.Get(id, project.Session);
                MqEventLog.LogInformation("Saving to " + whereTosave.Name, MqEventLog.EventLogLevel.Information);
                double numVal;
                // A missing or non-numeric expires_in parses to 0 and leaves the expiration at the
                // current local time. "3599" gives now plus 3599 seconds.
                double.TryParse(token.StringOf("expires_in"), out numVal);
                DateTime date = DateTime.Now;
                if (numVal > 0)
                {
                    date = date.AddSeconds(numVal);
                }
                // Writes the access token, its computed expiration and the refresh token together
                // in a single update.
                FieldValueCollection fieldValues = new FieldValueCollection(project)
                {
                    {whereTosave, token.StringOf("access_token") },
                    {ConfigurationItem.DtsFields.ExpirationDate, date },
                    {ConfigurationItem.DtsFields.RefreshToken, token.StringOf("refresh_token") },

                };
                // Update success leads to the Success page. Otherwise the caller's redirect is
                // used, and JSON is returned only when that redirect is blank.
                if (importRule.DtsRecord.Update(fieldValues))
                {
                    contentResult.Result = true;
                    contentResult.Redirect = "/connect/Success.html";
                    retValue = Redirect(contentResult.Redirect);
                }
                else if (!string.IsNullOrWhiteSpace(contentResult.Redirect))
                {
                    retValue = Redirect(contentResult.Redirect);
                }
                else
                {

                    retValue = Json(contentResult, JsonRequestBehavior.AllowGet);
                }

            }
                catch (Exception exception)
                {
                    // After an exception the method returns null, which replaces the caller's
                    // default redirect with an empty result.
                    MqEventLog.LogError(exception);
                }

            return retValue;


        }

        ActionResult SaveToken(int id, Azure.Core.AccessToken token, VNProject project, StandardResponse contentResult, DeclaredDtsField whereTosave)
        {

            
            ActionResult retValue = null;
            try
            {

                ImportRule importRule = ImportRuleCollection.Get(id, project.Session);
                MqEventLog.LogInformation("Saving to " + whereTosave.Name, MqEventLog.EventLogLevel.Information);
                // Azure tokens carry no refresh token, so only the token and its expiration are
                // written. ExpiresOn.DateTime keeps the offset's clock time without converting it
                // to local time.
                FieldValueCollection fieldValues = new FieldValueCollection(project)
                {
                    {whereTosave, token.Token },
                    {ConfigurationItem.DtsFields.ExpirationDate, token.ExpiresOn.DateTime },

                };
                // Same three-way outcome as the JSON overload, but success goes to the PM manage
                // page.
                if (importRule.DtsRecord.Update(fieldValues))
                {
                    contentResult.Result = true;
                    contentResult.Redirect = "/connect/PM/manage";
                    retValue = Redirect(contentResult.Redirect);
                }
                else if (!string.IsNullOrWhiteSpace(contentResult.Redirect))
                {
                    retValue = Redirect(contentResult.Redirect);
                }
                else
                {

                    retValue = Json(contentResult, JsonRequestBehavior.AllowGet);
                }

            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception);
            }

            return retValue;


        }
        private bool GetUDIToken(DtsRecord configItemOaut, out Azure.Core.AccessToken token)
        {

            bool retValue = false;
            // The out value is a default token whenever false is returned.
            token = new Azure.Core.AccessToken();
            try
            {
                // The authority host follows AZURE_AUTHORITY_HOST, falling back to the public
                // cloud, matching the host used by MICROSOFT_LOGIN.
                var options = new TokenCredentialOptions
                {
                    AuthorityHost = new Uri(Environment.GetEnvironmentVariable("AZURE_AUTHORITY_HOST") ?? AzureAuthorityHosts.AzurePublicCloud.ToString()),
                };

                MqEventLog.LogInformation("Starting the Users,Devices Intune get token", MqEventLog.EventLogLevel.Information);
                // The .default scope asks for the application permissions already granted to this
                // client in the tenant, not for user consent.
                string[] scopes = new[] { "https://graph.microsoft.com/.default" };
                MqEventLog.LogInformation("We are  using  scopes for :" + scopes[0] + "\ntennant:" + configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID) + "\nClient:" + configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.ClientID.ID), MqEventLog.EventLogLevel.Verbose);
                var credentials = new ClientSecretCredential(configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID), configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.ClientID.ID), configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.SecretKey.ID), options);
                var requestContext = new Azure.Core.TokenRequestContext(scopes);
                // The synchronous GetToken blocks until the token arrives or throws; any result
                // without an exception counts as success.
                token = credentials.GetToken(requestContext);
                retValue = true;
            }
            catch (Exception exception)
            {
                MqEventLog.LogError("GetUDIToken:" + exception);

            }

            return retValue;
        }

        /// <summary>
        /// We are not using this method, it was replaced from the Chilkat implementation. 
        /// We keep it here for future reference
        /// </summary>
        private bool GetMailToken(DtsRecord configItemOaut, out AccessToken token)
        {
            bool retValue = false;
            token = new AccessToken();
            try
            {
                var options = new DeviceCodeCredentialOptions
                {
                    ClientId = configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID),
                    TenantId = configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID),
                };
                MqEventLog.LogInformation("TokenCredentials ok", MqEventLog.EventLogLevel.Verbose);

                string[] scopes = new[] { "https://outlook.office.com/IMAP.AccessAsUser.All", "https://outlook.office.com/SMTP.Send" };
                MqEventLog.LogInformation("We want scopes for mail:" + scopes.Length + " from:" + configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.Scope.ID), MqEventLog.EventLogLevel.Verbose);

                var credentials = new ClientSecretCredential(configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.TenantID.ID), configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.MailClientID.ID), configItemOaut.GetFieldValueS(ConfigurationItem.DtsFields.MailSecret.ID));
                MqEventLog.LogInformation("Starting Azure Interaction", MqEventLog.EventLogLevel.Verbose);
                var requestContext = new Azure.Core.TokenRequestContext(scopes);
                MqEventLog.LogInformation("requestContext ok", MqEventLog.EventLogLevel.Verbose);
                token = credentials.GetToken(requestContext);
                MqEventLog.LogInformation("getTokenasync ok", MqEventLog.EventLogLevel.Verbose);
                // Reports success only when a non-empty token string comes back.
                if (!string.IsNullOrEmpty(token.Token))
                {
                    retValue = true;
                }



            }
            catch (Exception exception)
            {
                MqEventLog.LogError(exception, MqEventLog.EventLogLevel.Verbose);

            }

            return retValue;
        }

        #endregion
    }

}
