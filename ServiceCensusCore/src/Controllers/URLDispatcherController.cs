/*
 * Turns an incoming link into a redirect address. Index asks GetRedirectURL, which parses the
 * request into a WebViewURL, opens a trusted service session from the service logon info file, and
 * looks up the view sessions held under the link's token. An existing view session whose project
 * name (ignoring case) and view ID match the target view is reused; otherwise a new one is created
 * from the first session found for that token. Any failed step or exception leaves the URL empty,
 * so the baseRedirURL fallback is returned with the query string appended. GetNextVD uses the same
 * trusted-session pattern to ask VirtualDir for the next available value, falling back to
 * "connect".
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Formatting;

using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestResponseEntities;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    /// <summary> URL Dispatcher Controller - Handles the url dispatching logic</summary>
    public class URLDispatcherController : Controller
    {
        /// <summary>
        /// Fallback target used whenever no view session URL could be built; it already carries a
        /// query string, so extra parameters are appended with '&amp;' rather than '?'.
        /// </summary>
        static string baseRedirURL = "/connect/logon.asp?UD=1";
        /// <summary>
        /// Read from MqCenCore.Database on every access rather than stored, and passed as the token
        /// whenever a trusted session is opened.
        /// </summary>
        private static string serviceToken => MqCenCore.Database.AuthenticationCode;

        //=== Controller Methods ==================================

        /// <summary> Index is the default controller action </summary>
        public RedirectResult Index()
        {
            // Always a redirect, never an empty one, because GetRedirectURL substitutes
            // baseRedirURL when it has nothing better.
            return Redirect(GetRedirectURL());
        }

        //=== Private Methods ==================================
        private string GetRedirectURL()
        {
            string redirUrl = "";
            // Holds the query string to carry forward; it is rebuilt from the target view once a
            // session is open and is appended to the fallback address if no view session URL
            // results.
            string guid = "";
            try
            {
                guid = Request.QueryString.ToString();

                WebViewURL wvURL = new WebViewURL(Request);
                MqEventLog.LogInformation("wvURL.ViewName=" + wvURL.ViewName);
                // An empty view name skips all session work and goes straight to the fallback
                // address.
                if (wvURL.ViewName != "")
                {
                    MqCensusSessionCore vecSess = new MqCensusSessionCore();
                    VNLogonInfoFile lgnInfoFl = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                    // Opens a service-level session with the user and session file from the
                    // service logon info file plus serviceToken; a false result only logs a
                    // warning and leads to the fallback.
                    if (vecSess.OpenTrustedSession(lgnInfoFl.User, lgnInfoFl.CenSessionFile, serviceToken))
                    {
                        //We have to push the GUID along to the final redirect. otherwise things break.
                        WebView redirViewItem = wvURL.GetView(vecSess);

                        //Reset the URL parameters
                        //Aggregate only parameters that DON'T contain ids
                        guid = wvURL.BuildQSLinkToView(Request.QueryString.ToString(), redirViewItem);


                        ViewSessionMgr vSessMgr = new ViewSessionMgr(vecSess);
                        if (!String.IsNullOrEmpty(wvURL.Token))
                        {
                            // A null result and an empty list are both treated as "no sessions for
                            // this token".
                            List<ViewSession> vSess = vSessMgr.Find(wvURL.Token);
                            if (vSess != null && vSess.Count > 0)
                            {
                                //Look for an existing view session that matches the project and view
                                ViewSession vDestSess = null;
                                // redirViewItem may be null; then no match is attempted and
                                // vDestSess stays null, so the code goes on to Create.
                                if (redirViewItem != null)
                                {
                                    // Find returns the first session whose lower-cased project
                                    // name equals the target project's and whose ViewID equals the
                                    // view's ID, or null when none does.
                                    vDestSess = vSess.Find(x => (x.ProjectName.ToLower() == redirViewItem.Project.Name.ToLower() && x.ViewID == redirViewItem.ID));
                                }

                                // Built from HttpContext.Current.Request rather than the
                                // controller's own Request property.
                                ViewSessionDispatcher viewSessInfo = new ViewSessionDispatcher(vecSess,System.Web.HttpContext.Current.Request);

                                if (vDestSess != null)
                                {
                                    //We found an existing view Session that matches the view we are looking for
                                    //so we use that existing view session for the redirect url
                                    MqEventLog.LogInformation("Redirecting to existing session view:" + vDestSess.VDName);
                                    // Reuse path: the URL is built from the target view, the
                                    // matched session and the rebuilt query string.
                                    redirUrl = viewSessInfo.URL(redirViewItem, vDestSess, guid);
                                                            
                                    MqEventLog.LogInformation("redirURL=" + redirUrl);
                                }
                                else
                                {
                                    //We didn't find an exact match, so look for another session view we can use as a base
                                    //But we have to check it is either a dependant really.
                                    ViewSession newSess = vSessMgr.Create(vSess[0], redirViewItem, Request);
                                    // Create is given the first session for the token as its base;
                                    // a null result leaves redirUrl empty, so the fallback is
                                    // used.
                                    if (newSess != null)
                                    {
                                        MqEventLog.LogInformation("Redirecting to a new session view:" + newSess.VDName);
                                        redirUrl = viewSessInfo.URL(newSess, guid);
                                    }
                                    else
                                    {
                                        MqEventLog.LogWarning("Failed to create a new view for getting the URL");
                                    }
                                    MqEventLog.LogInformation("redirURL=" + redirUrl);
                                }
                            }
                            else
                            {
                                MqEventLog.LogWarning("No Sessions for token " + wvURL.Token);
                            }
                        }
                        else 
                        {
                            MqEventLog.LogWarning("No token was found");
                        }

                        // Closes the service session once a URL has been worked out, whichever
                        // branch was taken.
                        vecSess.CloseSession(); //Closing the service session

                    }
                    else
                    {
                        MqEventLog.LogWarning("Unable to open a VN session");
                    }
                }
                else
                {
                     MqEventLog.LogWarning("No view received:" + Request.RawUrl);
                }
                
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            // redirUrl is still empty after any failed step or caught exception.
            if (redirUrl == "")
            {
                //Default the redirection to the SL logon page
                redirUrl = baseRedirURL;
                // Example: a query string "a=1" gives "/connect/logon.asp?UD=1&a=1"; with no query
                // string the bare fallback is returned.
                if (guid != "")
                {
                    //I got a guid, so push it onto the url
                    redirUrl += "&" + guid;
                }
            }

            MqEventLog.LogInformation("URLDispatcher.GetRedirectURL redirecting to:" + redirUrl);

            return redirUrl;

        }

        /// <summary> 
        /// GetNextVD (http method get)
        /// </summary>
        /// <param name="username">current user's login name</param>
        [HttpGet]
        public string GetNextVD(string username)
        {
            // Returned unchanged if the session cannot be opened or any exception occurs.
            string nextVD = "connect"; //default to the old connect for a fallback.
            try
            {
                MqEventLog.LogInformation("URLDispatcher.GetVD, User:" + username);
                MqCensusSessionCore vecSess = new MqCensusSessionCore();
                VNLogonInfoFile lgnInfoFl = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (vecSess.OpenTrustedSession(lgnInfoFl.User, lgnInfoFl.CenSessionFile, serviceToken))
                {
                    
                    VirtualDir vdir = new VirtualDir(vecSess);
                    if (vdir != null)
                    {
                        // A bare ViewSession carrying only the caller's logon name and the
                        // security token taken from the request is what GetNextAvailable gets to
                        // decide on; its second argument is passed as null.
                        ViewSession session = new ViewSession();
                        session.Logon.LogonName = username;
                        session.Logon.Token = SecurityToken.Get(Request);

                        nextVD = vdir.GetNextAvailable(session, null);
                    }
                    // Only the session opened in this branch is closed; when the open fails there
                    // is nothing to close.
                    vecSess.CloseSession();

                }


            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return nextVD;

        }

    }

}
