using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Auth.OAuth2.Web;
using MqUtilsNET;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.Routing;

namespace ServiceCensusCore {
    /// <summary>
    /// Class is a copy of Google's dll AuthorizationCodePartialWebApp class in order to support state based on Origin page.
    /// </summary>
    public class VZAuthorizationCodeWebApp : AuthorizationCodeWebApp {
        /// <summary>
        /// Gets the associated controller.
        /// </summary>
        public Controller Controller {
            get { return controller; }
        }
        private readonly Controller controller;

        /// <summary>
        /// Gets the associated flow data.
        /// </summary>
        public FlowMetadata FlowData { get { return flowData; } }
        private readonly FlowMetadata flowData;

        /// <summary>
        /// VZ Edit: Using new constructor to allow controller to point directly at reactJS page instead of AuthorizationMVCController
        /// Constructs a new web application instance.
        /// </summary>
        /// <param name="controller">The controller to execute. Cannot be <c>null</c>.</param>
        /// <param name="flowData">Data for the currently executing flow. Cannot be <c>null</c>.</param>
        public VZAuthorizationCodeWebApp(Controller controller, AppFlowMetadata flowData)
            : base(flowData.Flow,
                  new Uri(controller.Request.Url.GetLeftPart(UriPartial.Authority) + flowData.AuthCallback).ToString(),
                  flowData.BuildState(controller.Request.Url)) {
            MqEventLog.LogInformation("AuthorizationCodeMvcApp...tor\n" +
                "URI 1:" + controller.Request.Url.GetLeftPart(UriPartial.Authority) + "\n" +
                "URI 2:" + flowData.AuthCallback + "\n" +
                "Source of authorization (State):" + controller.Request.Url.ToString());
            this.controller = controller;
            this.flowData = flowData;
        }

        /// <summary>
        /// VZ Edit: Using new constructor to allow controller to point directly at reactJS page instead of AuthorizationMVCController
        /// Constructs a new web application instance.
        /// </summary>
        /// <param name="urlPageToAuthorize">The page to authorize. Cannot be <c>null</c>.</param>
        /// <param name="flowData">Data for the currently executing flow. Cannot be <c>null</c>.</param>
        public VZAuthorizationCodeWebApp(Uri urlPageToAuthorize, AppFlowMetadata flowData)
            : base(flowData.Flow,
                  new Uri(urlPageToAuthorize.GetLeftPart(UriPartial.Authority) + flowData.AuthCallback).ToString(),
                  flowData.BuildState(urlPageToAuthorize)) {
            MqEventLog.LogInformation("AuthorizationCodeMvcApp...tor\n" +
                "URI to authorize:" + urlPageToAuthorize.GetLeftPart(UriPartial.Authority) + "\n" +
                "adding callback on URI:" + flowData.AuthCallback + "\n" +
                "Request for authorization to page (State):" + urlPageToAuthorize.ToString());
            // This constructor leaves controller null, so AuthorizeAsync on such an instance
            // gives a faulted task when GetUserId needs the controller.
            this.flowData = flowData;
        }


        /// <summary>
        /// This hides the base overload that takes a user id; the user id comes from the controller
        /// through the flow data.
        /// </summary>
        public Task<AuthorizationCodeWebApp.AuthResult> AuthorizeAsync(CancellationToken taskCancellationToken) {
            try {
                MqEventLog.LogInformation("AuthorizationCodeMvcApp.AuthorizeAsync, Started.");
                var userId = FlowData.GetUserId(Controller);
                MqEventLog.LogInformation("AuthorizationCodeMvcApp.AuthorizeAsync, userID:" + userId);
                return base.AuthorizeAsync(userId, taskCancellationToken);
            } catch (Exception ex) {
                MqEventLog.LogError(ex);
                // On failure this returns a faulted task, so an await on it throws the error.
                return Task.FromException<AuthorizationCodeWebApp.AuthResult>(ex);
            }
        }

    }
}
