using Google.Apis.Admin.Directory.directory_v1;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using GSuiteAPI;
using RecordImporter;
using ServiceCensusCore.RequestResponseEntities;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Services;

namespace ServiceCensusCore
{
    /// <summary>
    /// This class stores and dispatches Google sessions for each imput rule defined for Google
    /// </summary>
    public partial class GSessionDispatcher
    {
        /// <summary>
        /// One directory service per integration ID; a later sign-in for the same integration
        /// replaces the earlier one.
        /// </summary>
        private Dictionary<int, DirectoryService> _GoogleDirServices;

        const string ApplicationName = "BRAVOVIO";

        public GSessionDispatcher(MqCensusSessionCore session)
        {
            _GoogleDirServices = new Dictionary<int, DirectoryService>();
            _session = session;
        }

        /// <summary>
        /// This method will create a session with Google Directory Service when done will store it and future request will ask for a connection using this object
        /// </summary>
        /// <param name="importRule"></param>
        /// <param name="controller"></param>
        /// <returns></returns>
        public async Task<StandardResponse> OpenSession(ImportRule importRule, Controller controller)
        {
            // Starts as a failure pointing at the not-enabled page; only a successful sign-in
            // clears the redirect.
            StandardResponse rc = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm" };
            try
            {
                if (importRule != null && importRule.Enabled)
                {
                    // Initialization if needed
                    AppFlowMetadata flowMetadata = AuthResources.GetFlowData(importRule.ID, importRule.ClientID, importRule.SecretKey);
                    importRule.Logger.LogInformation("Authentication AppFlowMetadata was retrieved or created for the tenant:" + importRule.TenantID, MqEventLog.EventLogLevel.Debug);

                    var codeWebApp = new VZAuthorizationCodeWebApp(controller, flowMetadata);
                    importRule.Logger.LogInformation("Checking stored credentials or refreshing token, Client ID:" + importRule.ClientID, MqEventLog.EventLogLevel.Debug);
                    // Uses a stored or refreshed token when available; otherwise the result
                    // carries the Google consent URL instead of a credential.
                    var result = await codeWebApp.AuthorizeAsync(CancellationToken.None);

                    if (result.Credential != null)
                    {
                        importRule.Logger.LogInformation("Google Directory Service was opened successfully with a token issued on:" + result.Credential.Token.IssuedUtc + "\n   for user:" + result.Credential.UserId, MqEventLog.EventLogLevel.Debug);
                        DirectoryService service = new DirectoryService(new BaseClientService.Initializer()
                        {
                            HttpClientInitializer = result.Credential,
                            ApplicationName = ApplicationName
                        });
                        Oauth2 oAuth2 = new Oauth2();
                        // Keeps both tokens on the integration record so later non-interactive
                        // sessions can refresh without a user.
                        oAuth2.SaveToken(result.Credential.Token.AccessToken, result.Credential.Token.RefreshToken, importRule.DtsRecord);
                        //Extra functionality after google successfully authenticated
                        OnAfterOpenSession(service, importRule);
                        rc.Result = true; rc.Redirect = "";
                        //Add to list of available sessions
                        _GoogleDirServices[importRule.ID] = service;
                    }
                    else
                    {
                        string msg = "No token found. Could not authenticate with Google. Redirecting to:\n" + result.RedirectUri + "\nIntegration: " + importRule.ID;
                        importRule.Logger.LogInformation(msg);
                        MqEventLog.LogWarning(msg);
                        // The caller sends the user to Google to authorize; the session stays
                        // closed until that completes.
                        rc.Redirect = result.RedirectUri;
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Integration with Google is not enabled or invalid.");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return rc;
        }

        /// <summary>
        /// To be called from after GoogleAuthCodeOffline received the information from Google, now token is available
        /// so that we get it from the filesystem using the VZFileDataStore object
        /// </summary>
        /// <param name="importRule"></param>
        /// <param name="gClient"></param>
        /// <param name="urlPageToAuthorize"></param>
        /// <returns></returns>
        public async Task<bool> OpenSessionNonInteractive(ImportRule importRule, GSuiteClient gClient, Uri urlPageToAuthorize)
        {
            bool rc = false;
            try
            {
                if (importRule != null && importRule.Enabled)
                {
                    // Initialization if needed
                    AppFlowMetadata flowMetadata = AuthResources.GetFlowData(importRule.ID, importRule.ClientID, importRule.SecretKey);
                    importRule.Logger.LogInformation("Authentication AppFlowMetadata was retrieved or created for the tenant:" + importRule.TenantID, MqEventLog.EventLogLevel.Debug);

                    var codeWebApp = new VZAuthorizationCodeWebApp(urlPageToAuthorize, flowMetadata);
                    importRule.Logger.LogInformation("Checking stored credentials or refreshing token, Client ID:" + importRule.ClientID, MqEventLog.EventLogLevel.Debug);
                    var result = await codeWebApp.AuthorizeAsync(CancellationToken.None);

                    if (result.Credential != null)
                    {
                        importRule.Logger.LogInformation("Google Directory Service was opened successfully with a token issued on:" + result.Credential.Token.IssuedUtc + "\n   for user:" + result.Credential.UserId, MqEventLog.EventLogLevel.Debug);
                        DirectoryService service = new DirectoryService(new BaseClientService.Initializer()
                        {
                            HttpClientInitializer = result.Credential,
                            ApplicationName = ApplicationName
                        });
                        //Extra functionality after google successfully authenticated
                        OnAfterOpenSession(service, importRule);
                        rc = true;
                        //Add to list of available sessions
                        _GoogleDirServices[importRule.ID] = service;
                    }
                    else
                    {
                        string msg = "No token found. Could not authenticate with Google. An interactive logon is needed.\nIntegration: " + importRule.ID;
                        importRule.Logger.LogInformation(msg);
                        MqEventLog.LogWarning(msg);
                    }
                }
                else
                {
                    MqEventLog.LogInformation("Integration with Google is not enabled or invalid.");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return rc;
        }

        /// <summary>
        /// Returns the session for the corresponding integration
        /// </summary>
        /// <param name="integrationID"></param>
        /// <returns></returns>
        public DirectoryService Get(int integrationID)
        {
            DirectoryService retVal = null;
            // Returns null with a warning when no session exists; callers must check before use.
            if (!_GoogleDirServices.ContainsKey(integrationID))
            {
                MqEventLog.LogWarning("No Google session opened found for integrationID: " + integrationID);
            }
            else
            {
                retVal = _GoogleDirServices[integrationID];
            }
            return retVal;
        }

        /// <summary>
        /// For a given asset, the integration used to create the asset is retrieved from that asset and the corresponding 
        /// session is retrieved and returned
        /// </summary>
        /// <param name="asset"></param>
        /// <returns></returns>
        public DirectoryService Get(AssetBase asset)
        {
            DirectoryService retVal = null;

            var recID = asset.ID;
            // Assets without a saved record ID get no session.
            if (recID > 0)
            {
                var assetProj = _session.Projects.Get(MqCenCore.VNProject.ProjTemplate.ChromeOSAssets);
                MqCenCore.DtsRecord assetRec = assetProj.Records.GetRecord(recID);
                if (assetRec != null)
                {
                    // The integration is read from the stored record, not from the asset object
                    // passed in.
                    int iID = assetRec.GetFieldValueL(MqCenCore.Asset.DtsFields.IntegrationSource);
                    retVal = Get(iID);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Does the corresponding import rule has an open session?
        /// </summary>
        /// <param name="integrationID"></param>
        /// <returns></returns>
        public bool Exists(int integrationID)
        {
            return _GoogleDirServices.ContainsKey(integrationID);
        }

        /// <summary>
        /// Opens a session for the integration of the asset unless one is already open
        /// </summary>
        /// <param name="asset"></param>
        /// <param name="importRule"></param>
        /// <param name="controller"></param>
        /// <param name="gClient"></param>
        /// <returns></returns>
        public async Task<StandardResponse> OpenSessionIfNeeded(Asset asset, ImportRule importRule, Controller controller, GSuiteClient gClient)
        {
            StandardResponse rc = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm" };
            int iID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
            if (!Exists(iID))
            {
                rc = await OpenSession(importRule, controller);
            }
            else
            {
                rc.Result = true;
                rc.Redirect = "";
            }
            return rc;
        }

        /// <summary>
        /// Executed after Google session has been opened and authenticated so the directory service is guarranteed to be available
        /// </summary>
        /// <param name="directoryService"></param>
        /// <param name="importRule"></param>
        private void OnAfterOpenSession(DirectoryService directoryService, ImportRule importRule)
        {
            // Runs before the service is stored and the result is set, so its exceptions reach the
            // caller's catch and leave a failure with no session kept.
            GoogleConnector connector = new GoogleConnector(importRule, directoryService);
            connector.LoadOrganization();
        }


    }// class
}// namespace
