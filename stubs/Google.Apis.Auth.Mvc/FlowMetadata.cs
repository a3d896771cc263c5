// Google.Apis.Auth.Mvc's FlowMetadata (the package is not served): what an app's flow metadata gives its authorization.
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Flows;

namespace Google.Apis.Auth.OAuth2.Mvc
{
    public abstract class FlowMetadata
    {
        /// <summary>Gets the flow for this instance.</summary>
        public abstract IAuthorizationCodeFlow Flow { get; }

        /// <summary>Gets the user identifier for the given controller.</summary>
        public abstract string GetUserId(Controller controller);

        /// <summary>Gets the callback path which is hooked up to the <see cref="AuthCallbackController"/>.</summary>
        public virtual string AuthCallback
        {
            get
            {
                // This stub returns placeholder text, while the library's default is the path
                // /AuthCallback/IndexAsync.
                return "url always overwritten by implementation class, like: /AuthCallback/IndexAsync";
            }
        }
    }
}
