/*
 * Runs when OWIN starts. It sets the TLS versions allowed for outgoing connections, then opens a
 * trusted session from the service logon file. Through that session it configures Google and Azure
 * sign-in and publishes the default culture edition code and the license connection string as
 * global variables, then closes the session. If the session does not open, nothing is configured
 * or logged. An exception in one step skips the steps after it, including CloseSession, and is
 * then logged.
 */
using System;
using System.Web;
using Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OpenIdConnect;
using System.Linq.Expressions;
using System.Security.Claims;
using MqCenCore;
using MqUtilsNET;
using CyneZo;
using System.Resources;
using System.Net;

namespace ServiceCensusCore
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            try
            {
                // This assigns the process-wide protocol set rather than adding to it, so it
                // applies to every outgoing connection made through ServicePointManager.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode))
                {
                    InitGoogle(session);
                    InitDefaultCulture(session);
                    InitDBConnections(session);
                    // Azure sign-in receives the app builder because it adds to the OWIN pipeline,
                    // unlike the Google setup.
                    InitMicrosoft(app, session);

                    session.CloseSession();
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        private void InitGoogle(MqCensusSessionCore session)
        {
            GSuiteAPI.GSuiteClient gSuite = new GSuiteAPI.GSuiteClient(session);
            gSuite.ConfigureAuthentication();
        }

        private void InitMicrosoft(IAppBuilder app, MqCensusSessionCore session)
        {
            MSAzureClient azureClient = new MSAzureClient();
            azureClient.SetAuth(app);
            azureClient.ConfigureAuthentication(app, session);
        }

        /// <summary>
        /// When the setting is missing or empty, English with an empty second argument is used. The
        /// value is stored under the setting's enum name, so readers must use that same key.
        /// </summary>
        private void InitDefaultCulture(MqCensusSessionCore session)
        {
            string ediCode = session.Settings.GetSettingValue(ConfigurationItemManager.Setting.DefaultCultureEditionCode);
            if (string.IsNullOrEmpty(ediCode))
            {
                ediCode = MqCenCore.Localization.BuildCultureEditionCode(LocalizedLanguage.English, "");
            }

            GlobalVariables.Set(ConfigurationItemManager.Setting.DefaultCultureEditionCode.ToString(), ediCode);
        }

        /// <summary>
        /// This method has its own try/catch, so a failure here is logged and InitMicrosoft still
        /// runs.
        /// </summary>
        private void InitDBConnections(MqCensusSessionCore session)
        {
            try
            {
                string licConStr = session.DataStore(VNDataStore.DataStoreType.cenLicenses).MQDataStore.ConnectionString();
                MqEventLog.LogInformation("Setting static value for lic conn str");
                // Other code reads the license connection string by the key "LicConStr".
                GlobalVariables.Set("LicConStr", licConStr);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
    }


}
