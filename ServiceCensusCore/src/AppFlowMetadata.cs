/*
 * Supplies Google OAuth flow metadata for one integration record. The constructor builds an
 * authorization code flow with directory, Drive and Gmail scopes, and stores its tokens through a
 * GSuiteDataStore bound to the integration record ID. GetUserId derives the token key from that
 * record ID rather than from the signed-in user, so each integration keeps its own credentials.
 * GetIntegrationIDFromState expects the callback's state parameter to hold a URL carrying the
 * intid parameter, which is the shape BuildState produces, and reads the integration ID back from
 * it.
 */
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Drive.v3;
using Google.Apis.Gmail.v1;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System;
using System.Web;
using System.Web.Mvc;
using MqCenCore;
using GSuiteAPI;
using MqUtilsNET;
using System.Text;

using System.Linq;

namespace ServiceCensusCore
{
  public class AppFlowMetadata : FlowMetadata
  {
    /// <summary>
    /// This is the name of the query parameter that carries the integration record ID inside the
    /// state URL.
    /// </summary>
    const string QRY_STR_INTEGRATIONID_NAME = "intid";
    const string QRY_STR_GOOGLE_STATE = "state";
      private IAuthorizationCodeFlow _flow;
      public int VZIntegrationRecID;
      const string PREFIX_USER = "VZGSuiteUser_";

      public AppFlowMetadata(string clientId, string clientSecret, int integrationRecID)
      {
        MqEventLog.LogInformation("AppFlowMetadata...stor, creating new AppFlowMetadata. For OAuth client id:[" + clientId + "]",MqEventLog.EventLogLevel.NoMultimedia, ".ctor");
        this.VZIntegrationRecID = integrationRecID;
        // The data store is keyed by integrationRecID, so two instances for the same integration
        // share stored tokens.
        _flow = new GoogleOfflineAuthCodeFlow(new GoogleOfflineAuthCodeFlow.Initializer
        {
          ClientSecrets = new ClientSecrets
          {
            ClientId = clientId,
            ClientSecret = clientSecret
          },
          Scopes = new[] {
            DirectoryService.Scope.AdminDirectoryDeviceMobile,
            DirectoryService.Scope.AdminDirectoryDeviceMobileAction,
            DirectoryService.Scope.AdminDirectoryDeviceMobileReadonly,
            DirectoryService.Scope.AdminDirectoryDeviceChromeos,
            DirectoryService.Scope.AdminDirectoryUserReadonly,
            DirectoryService.Scope.AdminDirectoryGroupMemberReadonly,
            DirectoryService.Scope.AdminDirectoryGroupReadonly,
            DirectoryService.Scope.AdminDirectoryCustomerReadonly,
            DirectoryService.Scope.AdminDirectoryOrgunit,
            // To browse domain information            
            DirectoryService.Scope.AdminDirectoryDomainReadonly,
            // to connect to drive
            DriveService.Scope.DriveFile,
            // to connect to gmail
            GmailService.Scope.MailGoogleCom, GmailService.Scope.GmailSend, GmailService.Scope.GmailReadonly},
            DataStore = new GSuiteDataStore(integrationRecID)
          });
        }

      
      public override string GetUserId(Controller controller)
      {
        //*** users identity must be unique in order to reference the unique data store for that user.
        //*** Integration rec ID is sent as unique tolken instead of user ID 
        //* in this file a unique user is assigned to a unique integration account
        StringBuilder label = new StringBuilder();
        // For example, integration record 42 gives the user ID "VZGSuiteUser_42".
        label.Append(PREFIX_USER);
        label.Append(this.VZIntegrationRecID);
        MqEventLog.LogInformation("AppFlowMetadata.GetUserId, User:[" + label.ToString(), MqEventLog.EventLogLevel.NoMultimedia, "GetUserId");

        return label.ToString();
      }

      public override IAuthorizationCodeFlow Flow
      {
          get { return _flow; }
      }

      public override string AuthCallback
      {
        get
         {
            // This path overrides the base property, whose default here is only placeholder text.
            return @"/connect/AuthCallback/IndexAsync";
         }
      }     
      public string BuildState(Uri urlPageToAuthorize)
      {
        //*** Pass integration ID
        urlPageToAuthorize = MqUtilsNET.URI.AddParameter(urlPageToAuthorize, QRY_STR_INTEGRATIONID_NAME, this.VZIntegrationRecID.ToString());
        // The literal "&reent=1&" is appended to the string after intid is added, so the result
        // always ends with "&".
        return urlPageToAuthorize.ToString() + "&reent=1&";
      }

      public static int GetIntegrationIDFromState(string authCallbackURLQuery)
      {
        MqUtilsNET.MqEventLog.LogInformation("Callback query:" + authCallbackURLQuery, MqEventLog.EventLogLevel.NoMultimedia, "GetIntegrationIDFromState");
      
        //*** Retrieving original callback query 
        var queryString = System.Web.HttpUtility.ParseQueryString(authCallbackURLQuery);
        // ParseQueryString already decodes values once, so the state is decoded a second time
        // here.
        string unEncodedState = System.Web.HttpUtility.UrlDecode(queryString[QRY_STR_GOOGLE_STATE]);
        MqUtilsNET.MqEventLog.LogInformation("Callback state is:" + unEncodedState, MqEventLog.EventLogLevel.NoMultimedia, "GetIntegrationIDFromState");
        //*** retrieving the state origianl callback URL that includes integration ID
        var uri = new Uri(unEncodedState);
        // The decoded state must be an absolute URL; a missing or relative state makes the Uri
        // constructor above throw.
        var stateQueryString = System.Web.HttpUtility.ParseQueryString(uri.Query);
        MqUtilsNET.MqEventLog.LogInformation("Callback integration in state is:" + stateQueryString[QRY_STR_INTEGRATIONID_NAME], MqEventLog.EventLogLevel.NoMultimedia, "GetIntegrationIDFromState");
        return (MqCenUtils.IfNullL(stateQueryString[QRY_STR_INTEGRATIONID_NAME]));
      }

      
  }
}
