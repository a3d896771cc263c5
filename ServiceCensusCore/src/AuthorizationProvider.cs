/*
 * An OWIN OAuth server provider that accepts credentials only if a census session can be opened
 * with them. ValidateClientAuthentication takes the client ID and secret from the Basic header or
 * the form, and validates the client when AuthenticateUser succeeds. GrantClientCredentials issues
 * an identity with a LoggedOn claim. GrantResourceOwnerCredentials issues one with the Admins role
 * and the user name. Exceptions are logged and swallowed, which leaves the context unvalidated.
 */
using System;
using System.Data.Common;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.OpenIdConnect;
using MqUtilsNET;
using Owin;
using MqCenCore;

namespace ServiceCensusCore
{
    public class AuthorizationProvider : OAuthAuthorizationServerProvider
    {
        public override async Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            try
            {
              MqEventLog.LogInformation("AuthorizationProvider.ValidateClientAuthentication, ", MqEventLog.EventLogLevel.NoMultimedia, "ValidateClientAuthentication");

              // grab clientId and clientSecret 
              string clientId;
              string clientSecret;
              // The Basic authorization header is tried first, and form fields are only the
              // fallback.
              if (!context.TryGetBasicCredentials(out clientId, out clientSecret))
              {
                context.TryGetFormCredentials(out clientId, out clientSecret);
              }

              // A missing client ID or secret sets the "invalid_credentials" error and rejects the
              // request before any logon is tried.
              if (Object.ReferenceEquals(context.ClientId, null) || Object.ReferenceEquals(clientSecret, null))
              {
                context.SetError("invalid_credentials", "Missing credentials");
                context.Rejected();
                return;
              }

              // The client ID and secret are used as a census user name and password. On failure
              // nothing is set, so the client stays unvalidated.
              if (this.AuthenticateUser(clientId, clientSecret))
              {
                //*** Create claims identities
                ClaimsIdentity oAuthIdentity = new ClaimsIdentity(context.Options.AuthenticationType);
                //*** Create claims
                oAuthIdentity.AddClaim(new Claim(ClaimTypes.Name, context.ClientId));
                oAuthIdentity.AddClaim(new Claim("oauth:client", context.ClientId));
                //*** add identities and Validate the context
                await Task.Run<bool>(() => context.Validated(clientId));
              }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }

        public override async Task GrantClientCredentials(OAuthGrantClientCredentialsContext context)
        {
            //*** Create claims identities
            ClaimsIdentity oAuthIdentity = new ClaimsIdentity(context.Options.AuthenticationType);

            ClaimsIdentity identity = new ClaimsIdentity(context.Options.AuthenticationType);
            // The claim holds the server's local time as text in the current culture.
            identity.AddClaim(new Claim("LoggedOn", DateTime.Now.ToString()));
            await Task.Run<bool>(() => context.Validated(identity));
        }
        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            try
            {
                MqEventLog.LogInformation("AuthorizationProvider.GrantResourceOwnerCredentials, ", MqEventLog.EventLogLevel.NoMultimedia, "GrantResourceOwnerCredentials");

                if (AuthenticateUser(context.UserName, context.Password))
                {
                    ClaimsIdentity identity = new ClaimsIdentity(context.Options.AuthenticationType);
                    // Every user who authenticates gets the Admins role.
                    identity.AddClaim(new Claim(ClaimTypes.Role, "Admins"));
                    identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));

                    context.Validated(identity);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Opens a census session with the service logon info file and closes it at once on
        /// success. A failed logon or any exception returns false.
        /// </summary>
        private bool AuthenticateUser(string userName, string password)
        {
            bool ret = false;
          try
          {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

            //*** log on
            if (session.OpenSession(userName, password, logInfo.CenSessionFile))
            {
              ret = true;
              session.CloseSession();
            }
            MqEventLog.LogInformation("AuthorizationProvider.AuthenticateUser, User is valid?: " + ret.ToString() +
                ", UserID: " + userName, 
                MqEventLog.EventLogLevel.NoMultimedia, "AuthenticateUser");
          }
          catch (Exception ex)
          {
            MqEventLog.LogError(ex);
          }
          return ret;
        }
    }
}
