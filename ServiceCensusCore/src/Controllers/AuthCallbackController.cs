/*
 * Finishes the OAuth2 authorization-code flow of the Google auth library for a configured
 * integration. The action filter binds the callback query into AuthorizationCodeResponseUrl, and
 * IndexAsync reads the integration record ID from the state. It then exchanges the code for a
 * token through the flow that AuthResources supplies and redirects to the URL saved in the state.
 * Provider errors and failures are logged and returned as HTML-encoded text.
 */
using Azure.Core;
using Google.Apis.Auth.OAuth2.Mvc.Filters;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Logging;
using MqUtilsNET;
using System;
using Google.Apis.Auth.OAuth2.Mvc;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    [AuthorizationCodeActionFilter]
    public class AuthCallbackController : Controller
    {
        protected static readonly ILogger Logger = Google.ApplicationContext.Logger.ForType<AuthCallbackController>();

        /// <summary>
        /// Joins the error code, description and URI into one logged message; if that fails, the
        /// action returns null.
        /// </summary>
        protected ActionResult OnTokenError(TokenErrorResponse errorResponse)
        {
            try
            {
                var msg = errorResponse.Error + ", " + errorResponse.ErrorDescription + "," + errorResponse.ErrorUri;
                MqEventLog.LogError(msg);
                return Content("Error: " + System.Web.HttpUtility.HtmlEncode(msg));
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);

                return null;
            }
        }

        /// <summary>
        /// The callback is allowed ten seconds before the request times out.
        /// </summary>
        [AsyncTimeout(10000)]
        public async Task<ActionResult> IndexAsync(AuthorizationCodeResponseUrl authorizationCode, CancellationToken taskCancellationToken)
        {
            try
            {
                int integrationRecID = AppFlowMetadata.GetIntegrationIDFromState(Request.Url.Query);
                // A state with no integration ID (0) falls back to record 15.
                if (integrationRecID == 0)
                {
                    integrationRecID = 15;
                }

                MqEventLog.LogInformation("AuthCallback. For the MITEVIO integration id:" + integrationRecID + "\nURL:" + Request.Url.ToString(), MqEventLog.EventLogLevel.HighlightedMessage);

                string redirectUrl;
                // An empty code means the provider sent an error instead of a code.
                if (string.IsNullOrEmpty(authorizationCode.Code))
                {
                    var errorResponse = new TokenErrorResponse(authorizationCode);
                    Logger.Info("Received an error. The response is: {0}", errorResponse);

                    return OnTokenError(errorResponse);
                }

                Logger.Debug("Received \"{0}\" code", authorizationCode.Code);

                var currentUri = Request.Url.ToString();
                // The query string is cut off so the redirect URI matches the one used when the
                // code was requested, which the token exchange needs.
                currentUri = currentUri.Substring(0, currentUri.IndexOf("?"));

                var flowData = AuthResources.GetFlowData(integrationRecID, "", "");
                if (flowData != null)
                {
                    var flow = flowData.Flow;
                    var userId = flowData.GetUserId(this);
                    // The token is kept for userId by the flow's data store; the returned response
                    // is not used here.
                    var result = await flow.ExchangeCodeForTokenAsync(userId, authorizationCode.Code, currentUri, CancellationToken.None).ConfigureAwait(false);

                    // Reads back the redirect URL that was stored for this user under the state
                    // value when the flow started.
                    redirectUrl = await AuthWebUtility.ExtracRedirectFromState(flow.DataStore, userId, authorizationCode.State).ConfigureAwait(false);
                    return new RedirectResult(redirectUrl);
                }
                else
                {
                    MqEventLog.LogError("Could not get the flow data for client id:" + integrationRecID, MqEventLog.EventLogLevel.ToLogFileOnly);
                    return Content("Error: Could not get the flow data for client id:" + integrationRecID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                return Content("Error: " + System.Web.HttpUtility.HtmlEncode(ex));
            }
            
        }
    }
}
