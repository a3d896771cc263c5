/*
 * An authorized endpoint that opens a trusted census session with the service logon file, closes
 * it, ends request session handling and returns its result list as JSON. GetSession picks between
 * a new trusted session and the session bound to the current request.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    public class AndroidAppController : Controller
    {

        [AuthorizeAttribute]
        public string Get()
        {
            List<AndroidApp.Response> rslt = new List<AndroidApp.Response>();

            try
            {
                // Passing true makes GetSession build a new trusted session instead of using the
                // request's web session, so this method owns it and has to close it.
                var s = GetSession(true);
                s.CloseSession();

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the caller still gets a serialized list.
                MqEventLog.LogError(e);
            }

            string ret = VNString.JSON_Serialize(rslt);
            return ret;
        }

        /// <summary>
        /// When authorized is true, a trusted session is opened under a fixed user name with the
        /// session file and authentication code from the service logon file, and the caller must
        /// close it. When it is false, the session tied to the current request is returned through
        /// WebSessionProxy.
        /// </summary>
        private MqCensusSessionCore GetSession(bool authorized)
        {
            if (authorized)
            {
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                MqCensusSessionCore session = new MqCensusSessionCore();
                session.OpenTrustedSession("trustedappuser", logonInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode);
                return session;
            }
            else
            {
                return WebSessionProxy.Get(Request);
            }
        }
    }
}
