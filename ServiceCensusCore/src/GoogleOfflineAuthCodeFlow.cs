using System;
using System.Linq;
using System.Web;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;

namespace ServiceCensusCore
{
    //cCode from http://stackoverflow.com/questions/35439900/need-offline-access-to-call-google-api
    public class GoogleOfflineAuthCodeFlow : GoogleAuthorizationCodeFlow
    {

        public GoogleOfflineAuthCodeFlow(GoogleAuthorizationCodeFlow.Initializer initializer) : base(initializer) { }

        /// <summary>The flow's settings with Google's sign-in endpoints, or the stand-in's (see Url).</summary>
        public new class Initializer : GoogleAuthorizationCodeFlow.Initializer
        {
            public Initializer() : base(Url(GoogleAuthConsts.OidcAuthorizationUrl, "o/oauth2/v2/auth"), Url(GoogleAuthConsts.OidcTokenUrl, "token"), Url(GoogleAuthConsts.RevokeTokenUrl, "revoke")) { }
        }

        /// <summary>A Google sign-in address; under CENSUS_GOOGLE_URL (the installation's setting for a stand-in) when set.</summary>
        public static string Url(string google, string path)
        {
            string standIn = Environment.GetEnvironmentVariable("CENSUS_GOOGLE_URL");
            return string.IsNullOrEmpty(standIn) ? google : standIn + path;
        }

        /// <summary>
        /// Offline access makes Google return a refresh token, and forcing the consent prompt makes
        /// it return one on every authorization, not only the first, so each server gets its own
        /// token.
        /// </summary>
        public override AuthorizationCodeRequestUrl CreateAuthorizationCodeRequest(string redirectUri)
        {
            return new GoogleAuthorizationCodeRequestUrl(new Uri(AuthorizationServerUrl))
            {
                ClientId = ClientSecrets.ClientId,
                Scope = string.Join(" ", Scopes),
                //  this one solves the  Problem that a refresh token is only returned ona  full authentication 
                //   which implies you need to remember the refresh token in your store for later use as its what allows the 
                //   connection to be maintained and for "fetchUserDetails" to not actually require full login credentials.
                // Also the prompt=consent forces Google not to use "old" authorizaion from a different system
                // This way it also works if the App is the same on several servers
                AccessType = "offline",
                Prompt = "consent",
                RedirectUri = redirectUri,
            };
        }//end of CreateAuthorizationCodeRequest
    }//end of class
}//end of namespace
