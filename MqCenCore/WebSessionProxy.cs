using System;
using System.Collections;
using System.Configuration;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.SessionState;

namespace MqCenCore
{
    /// <summary>
    /// Keeps a web user's product session in the ASP.NET session. A request without one signs
    /// on with its HTTP Basic credentials on the installation the service logon-info file names,
    /// or else as the web application's configured user (its application settings CenUserName,
    /// CenPassword and CenSessionInfoFile); failing both there is no session (null).
    /// </summary>
    public static class WebSessionProxy
    {
        private const string SESSION_KEY = "MqCensusSessionCore";

        public static MqCensusSessionCore Get(HttpRequest request)
        {
            return Get(new HttpRequestWrapper(request));
        }

        public static MqCensusSessionCore Get(HttpRequestBase request)
        {
            HttpSessionStateBase state = request.RequestContext.HttpContext.Session;
            var session = state?[SESSION_KEY] as MqCensusSessionCore;
            if (session != null)
            {
                return session;
            }
            string header = request.Headers["Authorization"] ?? "";
            session = new MqCensusSessionCore();
            bool opened;
            if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
                var logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                opened = credentials.Length == 2 && session.OpenSession(credentials[0], credentials[1], logonInfo.CenSessionFile);
            }
            else
            {
                opened = session.OpenSession(ApplicationSetting("CenUserName"), ApplicationSetting("CenPassword"), ApplicationSetting("CenSessionInfoFile"));
            }
            if (!opened)
            {
                return null;
            }
            if (state != null)
            {
                state[SESSION_KEY] = session;
            }
            return session;
        }

        /// <summary>A setting of the web application's settings classes in Web.config ("" when none).</summary>
        private static string ApplicationSetting(string name)
        {
            var group = WebConfigurationManager.OpenWebConfiguration("~").GetSectionGroup("applicationSettings");
            foreach (ConfigurationSection section in group?.Sections ?? (IEnumerable)new ConfigurationSection[0])
            {
                SettingElement setting = (section as ClientSettingsSection)?.Settings.Get(name);
                if (setting != null)
                {
                    return setting.Value.ValueXml.InnerText;
                }
            }
            return "";
        }

        /// <summary>Nothing is held open between requests but what the projects loaded.</summary>
        public static void OnEndRequest(HttpRequest request)
        {
            OnEndRequest(new HttpRequestWrapper(request));
        }

        public static void OnEndRequest(HttpRequestBase request)
        {
            (request.RequestContext.HttpContext.Session?[SESSION_KEY] as MqCensusSessionCore)?.CloseAllConnections();
        }

        public static void Close(HttpRequestBase request)
        {
            HttpSessionStateBase state = request.RequestContext.HttpContext.Session;
            (state?[SESSION_KEY] as MqCensusSessionCore)?.CloseSession();
            state?.Remove(SESSION_KEY);
        }

        public static void CloseAll(HttpSessionState state)
        {
            (state?[SESSION_KEY] as MqCensusSessionCore)?.CloseSession();
            state?.Remove(SESSION_KEY);
        }
    }
}
