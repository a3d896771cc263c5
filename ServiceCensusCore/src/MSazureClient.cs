using Microsoft.Owin;
using MqCenCore;
using MqUtilsNET;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Host.SystemWeb;
using Owin;
using System;
using System.Web;
using System.Web.Mvc;
using Microsoft.Owin.Security.OpenIdConnect;
using Microsoft.Owin.Extensions;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using System.IdentityModel.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;
using Microsoft.IdentityModel.Tokens;
using System.Globalization;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http;
using SecurityToken = Microsoft.IdentityModel.Tokens.SecurityToken;

namespace ServiceCensusCore
{
    public class MSAzureClient
    {
        // The 'Path' for where in the URL we can ask for current user information. This is
        // combined with the 'URL' paramater passed to the auth library.
        const string MSAUTH_IDENTITY_PATH = "/MSAuth/GetIdentity";
        string _redirectURL = "";

        public void ConfigureAuthentication(IAppBuilder app, MqCenCore.MqCensusSessionCore session) {
            try {
                // IfNullL turns a missing setting into a number; only the value 1 switches Azure
                // sign-in on, and the value is also published through GlobalVariables for other
                // code to read.
                int enabled = session.Settings.GetSettingValue(MqCenCore.ConfigurationItemManager.Setting.MsAuthEnabled).IfNullL();
                MqEventLog.LogInformation("MSAzureClient.Startup Initializing Azure Authentication. Should be enabled?:" + enabled);
                GlobalVariables.Set(MqCenCore.ConfigurationItemManager.Setting.MsAuthEnabled.ToString(), enabled);
                if (enabled == 1) {
                    // Without an MS Azure integration rule nothing is registered, so the site
                    // starts with no OpenID Connect middleware even when the setting is on.
                    MqCenCore.ImportRule msAzureIntegration = MqCenCore.ImportRuleCollection.Get(MqCenCore.ImportRule.Types.MS_Azure_Integration, session);
                    if (msAzureIntegration != null) {
                        MSAzureAuthInfo msAzureAuthInfo = new MSAzureAuthInfo() {
                            ClientId = msAzureIntegration.ClientID,
                            TenantId = msAzureIntegration.TenantID,
                            Authority = string.Format(System.Globalization.CultureInfo.InvariantCulture, msAzureIntegration.ServiceURL, msAzureIntegration.TenantID),
                            RedirectUri = MqUtilsNET.URI.Combine(session.PublicURL(), MSAUTH_IDENTITY_PATH)
                        };
                        MqEventLog.LogInformation("ServiceCensusCore.Startup Initializing Azure Auth with params clientId:" + msAzureAuthInfo.ClientId
                            + ", tenantId:" + msAzureAuthInfo.TenantId + ", redirectURL:" + msAzureAuthInfo.RedirectUri);
                        // An empty client id or redirect URI skips registration rather than
                        // letting the middleware fail at startup.
                        if (msAzureAuthInfo.ClientId != "" && msAzureAuthInfo.RedirectUri != "") {
                            InitMSAuth(app, msAzureAuthInfo);
                            MqEventLog.LogInformation("InitMSAuth finished");
                        }
                    }
                }
            }
            catch (Exception e) {
                MqUtilsNET.MqEventLog.LogError(e);
            }
        }

        private void InitMSAuth(IAppBuilder app, MSAzureAuthInfo authInfo) {
            try {
                Microsoft.IdentityModel.Logging.IdentityModelEventSource.ShowPII = true;

                // Set the default Authentication Type.
                app.SetDefaultSignInAsAuthenticationType("Cookies");

                // Necessary when running OWIN Security middleware on ASP.NET, this is a requirement and must be called first.
                app.UseCookieAuthentication(new CookieAuthenticationOptions() { CookieManager = new SystemWebCookieManager() });

                // Kept so the redirect URI used for this registration can be read back later on
                // this instance.
                _redirectURL = authInfo.RedirectUri;
                MqUtilsNET.MqEventLog.LogInformation("redirect url:" + _redirectURL);
                // Use OpenID Connect/Microsoft Identity Platform to create sessions in ASP.NET.
                app.UseOpenIdConnectAuthentication(
                    new OpenIdConnectAuthenticationOptions {
                        ClientId = authInfo.ClientId,
                        Authority = authInfo.Authority,
                        RedirectUri = authInfo.RedirectUri,
                        PostLogoutRedirectUri = authInfo.RedirectUri,
                        Scope = OpenIdConnectScope.OpenIdProfile,
                        ResponseType = OpenIdConnectResponseType.IdToken,
                        TokenValidationParameters = new TokenValidationParameters {
                            // As we're sharing this application between multiple tenants, the issuer is checked against the configured tenant.
                            // See: https://azuread.github.io/microsoft-identity-web/sharedcode-aad-multitenant.html for more discussion and examples.
                            ValidateIssuer = true,
                            IssuerValidator = (issuer, token, parameters) => ValidateTenantIssuer(issuer, token, parameters, authInfo.TenantId)
                        },
                        Notifications = new OpenIdConnectAuthenticationNotifications() {
                            AuthenticationFailed = OnAuthenticationFailed
                        },
                        CookieManager = new SystemWebCookieManager()
                    }
                );
            }
            catch (Exception e) {
                MqUtilsNET.MqEventLog.LogError(e);
            }
        }

        private static string ValidateTenantIssuer(string issuer, SecurityToken token, TokenValidationParameters parameters, string tenantId) {
            Guid tenantGuid;
            if (Guid.TryParse(tenantId, out tenantGuid)) {
                Uri issuerUri;
                Guid issuerTenant;
                if (Uri.TryCreate(issuer, UriKind.Absolute, out issuerUri)
                    && issuerUri.Segments.Length > 1
                    && Guid.TryParse(issuerUri.Segments[1].TrimEnd('/'), out issuerTenant)
                    && issuerTenant == tenantGuid) {
                    return issuer;
                }
                // An issuer from another tenant, or one that cannot be parsed, always ends in this
                // exception, so the token is rejected.
                throw new SecurityTokenInvalidIssuerException("Issuer does not belong to the configured tenant: " + issuer);
            }
            return Validators.ValidateIssuer(issuer, token, parameters);
        }

        /// <summary>
        /// Handle errors related to OpenIdConnect Notifications
        /// 
        // This handles errors during Notifications in the OpenID Connect pipeline. By default, when OpenIdConnectAuthenticationNotifications responds
        // with an exception and the initial request has not yet been processed then the OpenID Connect middleware returns HttpResponseException with an empty response.
        //This means that OpenID Connect middleware effectively swallows the exception. Owin/aspnet will just return a 401 with no other information.
        // For this we can use the AuthenticationFailed() event to handle the exception ourselves, for instance, redirect to another web page.
        // In MUI, we see a lot of exception like "The '_OwinAuthChallenge' cookie has been chunked, but a corrupt state was encountered. This cookie has no matching chunks"
        // This seems to be a regular behaviour of the Owin login process. However, it's not clear why it appears, what effects it has, and how to resolve it.
        // Implementing this OnAuthenticationFailed() method and catching errors seemed effective.
        // See: https://docs.microsoft.com/en-us/dotnet/standard/microservices-architecture/secure-net-microservices-web-applications/implement-authentication-with-azure-active-directory-in-aspnet-core-mvc-web-apps#handle-errors-related-to-openidconnect-notifications
        //
        // Another helpful resource is https://docs.microsoft.com/en-us/azure/active-directory/develop/sample-web-app-aspnet-core-authentication
        // 
        /// </summary>
        private Task OnAuthenticationFailed(AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions> context) {
            MqUtilsNET.MqEventLog.LogError("auth Failed");
            MqUtilsNET.MqEventLog.LogError(context.Exception.Message);
            MqUtilsNET.MqEventLog.LogWarning("Area you trying to do a Login with crossed Domain Cookies? Login with Azure on localhost only Works on Firefox.");
            var handled = false;
            try {
                // Only this one failure is recovered, by redirecting back to the same URI and
                // starting a new challenge. Every other failure is left to the middleware's
                // default handling.
                if (context.Exception.Message.Contains("IDX21323")) {
                    // HandleResponse stops the middleware from writing its own response, so the
                    // redirect below is the one that is sent.
                    context.HandleResponse();
                    string uri = context.Request.Uri.ToString();
                    context.OwinContext.Response.Redirect(uri);
                    context.OwinContext.Authentication.Challenge();
                    handled = true;
                }
            }
            catch (Exception e) {
                MqUtilsNET.MqEventLog.LogError(e);
            }
            // The bool result is not read by the middleware; the completed task only signals that
            // handling is done.
            return Task.FromResult(handled);
        }

        //Give GSuite And Others a way to authenticate with Web API
        public void SetAuth(IAppBuilder app) {
            // Bearer tokens issued at /token stay valid for one day. The token endpoint answers over
            // https only, unless CENSUS_TOKEN_OVER_HTTP is 1 (an app served on this machine alone).
            OAuthAuthorizationServerOptions oAuthServerOptions = new OAuthAuthorizationServerOptions() {
                AllowInsecureHttp = Environment.GetEnvironmentVariable("CENSUS_TOKEN_OVER_HTTP") == "1",
                TokenEndpointPath = new PathString("/token"),
                AccessTokenExpireTimeSpan = TimeSpan.FromDays(1),
                Provider = new AuthorizationProvider()
            };

            app.UseOAuthAuthorizationServer(oAuthServerOptions);
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());

            // This configuration object is built and registered but is not handed to the app here.
            HttpConfiguration config = new HttpConfiguration();
            WebApiConfig.Register(config);
        }

    }
}
