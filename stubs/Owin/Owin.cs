// Stand-in for Owin and Microsoft.Owin.* (Katana 4; the Owin package is not served): the members the web
// app calls. OwinHttpModule runs the app's Startup.Configuration(IAppBuilder) once, as Katana's
// SystemWeb host does, then serves what it registered: the OAuth token endpoint through the app's
// provider, bearer sign-in with the tokens it issued, and OpenID Connect sign-in (a refused
// request goes to the authority; its id_token, posted back, signs the user in with a cookie).
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.Infrastructure;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.Notifications;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.OpenIdConnect;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    /// <summary>What the app registers, kept for the host (Katana's Use* extensions).</summary>
    public static class AppBuilderExtensions
    {
        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType)
        {
            app.Properties["SecurityConstants.DefaultSignInAsAuthenticationType"] = authenticationType;
        }

        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            // Each Use* call keeps one options object per type, so a second registration of the
            // same kind replaces the first, and nothing runs in pipeline order. Katana instead
            // adds each call as its own middleware.
            app.Properties[typeof(CookieAuthenticationOptions).FullName] = options;
            return app;
        }

        public static IAppBuilder UseOpenIdConnectAuthentication(this IAppBuilder app, OpenIdConnectAuthenticationOptions options)
        {
            app.Properties[typeof(OpenIdConnectAuthenticationOptions).FullName] = options;
            return app;
        }

        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            app.Properties[typeof(OAuthAuthorizationServerOptions).FullName] = options;
            return app;
        }

        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            app.Properties[typeof(OAuthBearerAuthenticationOptions).FullName] = options;
            return app;
        }

        public static T Get<T>(this IAppBuilder app) where T : class
        {
            object value;
            return app.Properties.TryGetValue(typeof(T).FullName, out value) ? (T)value : null;
        }
    }
}

namespace Microsoft.Owin
{
    public struct PathString
    {
        public PathString(string value)
        {
            // No check is made on the value here. Katana's PathString throws ArgumentException for
            // a non-empty path that does not start with a slash.
            Value = value;
        }

        public string Value { get; }
    }

    public interface IOwinRequest
    {
        Uri Uri { get; }
        IEnumerable<KeyValuePair<string, string>> Cookies { get; }
    }

    public interface IOwinResponse
    {
        void Redirect(string location);
    }

    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
        IAuthenticationManager Authentication { get; }
    }

    /// <summary>An ASP.NET request as OWIN's: its URL, cookies, redirect and sign-in.</summary>
    public class OwinContext : IOwinContext, IOwinRequest, IOwinResponse, IAuthenticationManager
    {
        private readonly HttpContextBase _context;

        public OwinContext(HttpContextBase context)
        {
            _context = context;
        }

        public IOwinRequest Request => this;
        public IOwinResponse Response => this;
        public IAuthenticationManager Authentication => this;
        public Uri Uri => _context.Request.Url;
        public IEnumerable<KeyValuePair<string, string>> Cookies =>
            _context.Request.Cookies.AllKeys.Select(k => new KeyValuePair<string, string>(k, _context.Request.Cookies[k].Value));
        public ClaimsPrincipal User => _context.User as ClaimsPrincipal;

        public void Redirect(string location)
        {
            _context.Response.Redirect(location, false);
        }

        /// <summary>Answers 401, which the active sign-in turns into its challenge.</summary>
        public void Challenge(params string[] authenticationTypes)
        {
            // The types are ignored and only the status is set. In this stub, any 401 becomes the
            // OpenID Connect redirect at the end of the request when that sign-in is registered,
            // whereas Katana records the named types for its handlers to act on.
            _context.Response.StatusCode = 401;
        }

        public IEnumerable<AuthenticationDescription> GetAuthenticationTypes()
        {
            return Host.SystemWeb.OwinHttpModule.App.Properties.Values.Select(o => o.GetType().GetProperty("AuthenticationType")?.GetValue(o) as string)
                .Where(t => t != null).Distinct().Select(t => new AuthenticationDescription { AuthenticationType = t });
        }

        /// <summary>Signs the user out of the cookie sign-in when it is one of the types.</summary>
        public void SignOut(params string[] authenticationTypes)
        {
            // Only the sign-in cookie is cleared, and naming the OpenID Connect type does nothing
            // here. Katana's OpenID Connect handler would also send the browser to the authority's
            // end-session endpoint with PostLogoutRedirectUri, which this stub never reads.
            if (authenticationTypes.Contains(Host.SystemWeb.OwinHttpModule.App.Get<CookieAuthenticationOptions>()?.AuthenticationType))
            {
                _context.Response.Cookies.Add(new HttpCookie(Host.SystemWeb.OwinHttpModule.CookieName, "") { Expires = DateTime.UtcNow.AddDays(-1), HttpOnly = true });
            }
        }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static Microsoft.Owin.IOwinContext GetOwinContext(this HttpContextBase context)
        {
            return new Microsoft.Owin.OwinContext(context);
        }
    }

    public static class HttpRequestExtensions
    {
        public static Microsoft.Owin.IOwinContext GetOwinContext(this HttpRequestBase request)
        {
            return new Microsoft.Owin.OwinContext(request.RequestContext.HttpContext);
        }
    }
}

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; }
        void Challenge(params string[] authenticationTypes);
        void SignOut(params string[] authenticationTypes);
        IEnumerable<AuthenticationDescription> GetAuthenticationTypes();
    }

    public class AuthenticationDescription
    {
        public string AuthenticationType { get; set; }
    }
}

namespace Microsoft.Owin.Infrastructure
{
    public interface ICookieManager
    {
    }
}

namespace Microsoft.Owin.Extensions
{
    /// <summary>The app builder the host hands to Startup.Configuration.</summary>
    public class AppBuilder : global::Owin.IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }
}

namespace Microsoft.Owin.Security.Cookies
{
    public class CookieAuthenticationOptions
    {
        public string AuthenticationType { get; set; } = "Cookies";
        /// <summary>
        /// This CookieManager, and the one on OpenIdConnectAuthenticationOptions, is never read in
        /// this stub. Katana's middleware writes and reads its cookies through it.
        /// </summary>
        public ICookieManager CookieManager { get; set; }
    }
}

namespace Microsoft.Owin.Security.Notifications
{
    public class AuthenticationFailedNotification<TMessage, TOptions>
    {
        public AuthenticationFailedNotification(IOwinContext context)
        {
            OwinContext = context;
        }

        public IOwinContext OwinContext { get; }
        public IOwinRequest Request => OwinContext.Request;
        public Exception Exception { get; set; }
        /// <summary>Whether the app answered the request itself.</summary>
        public bool Handled { get; private set; }

        public void HandleResponse()
        {
            Handled = true;
        }
    }
}

namespace Microsoft.Owin.Security.OpenIdConnect
{
    public class OpenIdConnectAuthenticationOptions
    {
        public string AuthenticationType { get; set; } = "OpenIdConnect";
        public string ClientId { get; set; }
        public string Authority { get; set; }
        public string RedirectUri { get; set; }
        public string PostLogoutRedirectUri { get; set; }
        public string Scope { get; set; }
        public string ResponseType { get; set; }
        public TokenValidationParameters TokenValidationParameters { get; set; }
        public OpenIdConnectAuthenticationNotifications Notifications { get; set; } = new OpenIdConnectAuthenticationNotifications();
        public ICookieManager CookieManager { get; set; }
    }

    public class OpenIdConnectAuthenticationNotifications
    {
        public Func<AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>, Task> AuthenticationFailed { get; set; }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>Katana's cookies through ASP.NET's own (System.Web) cookie collection.</summary>
    public class SystemWebCookieManager : ICookieManager
    {
    }

    /// <summary>
    /// Runs the app's Startup (appSetting owin:appStartup, else the class Startup in the namespace
    /// named as the app's assembly) once, then on each request: the token endpoint, and the user
    /// of a bearer token it issued.
    /// </summary>
    public class OwinHttpModule : IHttpModule
    {
        private static readonly object Lock = new object();
        private static Extensions.AppBuilder _app;

        /// <summary>What Startup registered; null before the first request.</summary>
        public static global::Owin.IAppBuilder App => _app;

        public void Init(HttpApplication context)
        {
            lock (Lock)
            {
                if (_app == null)
                {
                    _app = new Extensions.AppBuilder();
                    Startup(context).GetMethod("Configuration").Invoke(Activator.CreateInstance(Startup(context)), new object[] { _app });
                }
            }
            context.AuthenticateRequest += (sender, e) => Authenticate(new HttpContextWrapper(((HttpApplication)sender).Context));
            context.PostAuthenticateRequest += (sender, e) => TokenEndpoint(((HttpApplication)sender).Context);
            context.PostAuthenticateRequest += (sender, e) => OpenIdConnect.Callback(((HttpApplication)sender).Context);
            context.EndRequest += (sender, e) => OpenIdConnect.Challenge(((HttpApplication)sender).Context);
        }

        /// <summary>The cookie of the cookie sign-in (Katana's name for it).</summary>
        internal const string CookieName = ".AspNet.Cookies";

        public void Dispose()
        {
        }

        private static Type Startup(HttpApplication context)
        {
            string name = WebConfigurationManager.AppSettings["owin:appStartup"];
            Type global = context.GetType().BaseType;
            // The startup type here is either the owin:appStartup value read as a type name or the
            // Startup class in the assembly-named namespace. Katana also honours the OwinStartup
            // attribute, friendly names in owin:appStartup and the owin:AutomaticAppStartup
            // switch, none of which this stub reads.
            return name != null ? Type.GetType(name, true) : global.Assembly.GetType(global.Assembly.GetName().Name + ".Startup", true);
        }

        private static void Authenticate(HttpContextBase context)
        {
            HttpCookie cookie = context.Request.Cookies[CookieName];
            // The cookie holds this stub's own token format with a fixed expiry set at sign-in.
            // Katana's cookie middleware keeps a protected ticket and, by default, renews it with
            // sliding expiration.
            ClaimsIdentity signedIn = cookie != null && _app.Get<CookieAuthenticationOptions>() != null ? AccessToken.Unprotect(cookie.Value) : null;
            if (signedIn != null)
            {
                context.User = Thread.CurrentPrincipal = new ClaimsPrincipal(signedIn);
            }
            string header = context.Request.Headers["Authorization"] ?? "";
            if (_app.Get<OAuthBearerAuthenticationOptions>() != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                ClaimsIdentity identity = AccessToken.Unprotect(header.Substring(7).Trim());
                if (identity != null)
                {
                    context.User = Thread.CurrentPrincipal = new ClaimsPrincipal(identity);
                }
            }
        }

        /// <summary>A POST to the token endpoint: the client, then its grant, as the provider says.</summary>
        private static void TokenEndpoint(HttpContext context)
        {
            OAuthAuthorizationServerOptions options = _app.Get<OAuthAuthorizationServerOptions>();
            if (options == null || context.Request.HttpMethod != "POST"
                || !string.Equals(context.Request.AppRelativeCurrentExecutionFilePath, "~" + options.TokenEndpointPath.Value, StringComparison.OrdinalIgnoreCase)
                || !options.AllowInsecureHttp && !context.Request.IsSecureConnection)
            {
                return;
            }
            var form = context.Request.Form;
            var request = new HttpRequestWrapper(context.Request);
            var client = new OAuthValidateClientAuthenticationContext(options, request);
            // Off ASP.NET's synchronization context, whose thread waits here.
            Task.Run(() => options.Provider.ValidateClientAuthentication(client)).Wait();
            ClaimsIdentity identity = null;
            BaseOAuthContext grant = client;
            if (client.IsValidated)
            {
                // Only the password and client_credentials grants are served, and no
                // token-endpoint notifications are raised. Katana's authorization server also
                // handles authorization_code and refresh_token, and it passes other grant types to
                // the provider's GrantCustomExtension.
                switch (form["grant_type"])
                {
                    case "password":
                        var owner = new OAuthGrantResourceOwnerCredentialsContext(options, client.ClientId, form["username"], form["password"]);
                        Task.Run(() => options.Provider.GrantResourceOwnerCredentials(owner)).Wait();
                        grant = owner;
                        identity = owner.Identity;
                        break;
                    case "client_credentials":
                        var credentials = new OAuthGrantClientCredentialsContext(options, client.ClientId);
                        Task.Run(() => options.Provider.GrantClientCredentials(credentials)).Wait();
                        grant = credentials;
                        identity = credentials.Identity;
                        break;
                    default:
                        grant = new BaseOAuthContext(options);
                        grant.SetError("unsupported_grant_type");
                        break;
                }
            }
            JObject answer;
            if (identity != null)
            {
                answer = new JObject
                {
                    ["access_token"] = AccessToken.Protect(identity, DateTime.UtcNow + options.AccessTokenExpireTimeSpan),
                    ["token_type"] = "bearer",
                    ["expires_in"] = (long)options.AccessTokenExpireTimeSpan.TotalSeconds
                };
            }
            else
            {
                context.Response.StatusCode = 400;
                answer = new JObject { ["error"] = grant.Error ?? (grant == client ? "invalid_client" : "invalid_grant") };
                if (grant.ErrorDescription != null)
                {
                    answer["error_description"] = grant.ErrorDescription;
                }
            }
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Write(answer.ToString(Formatting.None));
            context.ApplicationInstance.CompleteRequest();
        }
    }

    /// <summary>
    /// The access tokens the endpoint issues: the identity's claims and expiry, signed with
    /// HMAC-SHA256 under a key made when the app starts (as Katana's tokens are protected by the
    /// machine key).
    /// </summary>
    internal static class AccessToken
    {
        private static readonly byte[] Key = Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray();

        internal static string Protect(ClaimsIdentity identity, DateTime expires)
        {
            var payload = new JObject
            {
                ["type"] = identity.AuthenticationType,
                ["exp"] = expires.Ticks,
                ["claims"] = new JArray(identity.Claims.Select(c => new JArray(c.Type, c.Value)))
            };
            string data = Base64UrlEncoder.Encode(payload.ToString(Formatting.None));
            return data + "." + Sign(data);
        }

        internal static ClaimsIdentity Unprotect(string token)
        {
            string[] parts = token.Split('.');
            if (parts.Length != 2 || parts[1] != Sign(parts[0]))
            {
                return null;
            }
            JObject payload = JObject.Parse(Base64UrlEncoder.Decode(parts[0]));
            if (new DateTime((long)payload["exp"], DateTimeKind.Utc) <= DateTime.UtcNow)
            {
                return null;
            }
            return new ClaimsIdentity(payload["claims"].Select(c => new Claim((string)c[0], (string)c[1])), (string)payload["type"]);
        }

        internal static string Sign(string data)
        {
            using (var hmac = new HMACSHA256(Key))
            {
                return Base64UrlEncoder.Encode(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }
    }
}

namespace Microsoft.Owin.Host.SystemWeb
{
    /// <summary>
    /// OpenID Connect sign-in as Katana's active handler does it, with the authority's metadata
    /// and keys: a refused request (401) is sent to the authorization endpoint for an id_token
    /// (form_post, with a nonce cookie and a signed state holding the page asked for); the
    /// id_token posted back to the redirect URI is validated (signature, issuer, audience, expiry,
    /// nonce), its identity is signed in with the cookie and the browser goes back to the page.
    /// A failure goes to the app's AuthenticationFailed notification, then fails the request.
    /// </summary>
    internal static class OpenIdConnect
    {
        private const string NoncePrefix = "OpenIdConnect.nonce.";
        private static readonly Dictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> Metadata = new Dictionary<string, ConfigurationManager<OpenIdConnectConfiguration>>();

        private static OpenIdConnectConfiguration Configuration(OpenIdConnectAuthenticationOptions options)
        {
            ConfigurationManager<OpenIdConnectConfiguration> manager;
            lock (Metadata)
            {
                if (!Metadata.TryGetValue(options.Authority, out manager))
                {
                    Metadata[options.Authority] = manager = new ConfigurationManager<OpenIdConnectConfiguration>(
                        options.Authority.TrimEnd('/') + "/.well-known/openid-configuration", new OpenIdConnectConfigurationRetriever());
                }
            }
            return Task.Run(() => manager.GetConfigurationAsync(CancellationToken.None)).Result;
        }

        internal static void Challenge(HttpContext context)
        {
            OpenIdConnectAuthenticationOptions options = OwinHttpModule.App?.Get<OpenIdConnectAuthenticationOptions>();
            if (options == null || context.Response.StatusCode != 401)
            {
                return;
            }
            string nonce = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            string page = Base64UrlEncoder.Encode(context.Request.Url.AbsoluteUri);
            var message = new OpenIdConnectMessage
            {
                IssuerAddress = Configuration(options).AuthorizationEndpoint,
                ClientId = options.ClientId,
                RedirectUri = options.RedirectUri,
                ResponseType = options.ResponseType,
                ResponseMode = OpenIdConnectResponseMode.FormPost,
                Scope = options.Scope,
                Nonce = nonce,
                State = page + "." + AccessToken.Sign(page)
            };
            context.Response.ClearContent();
            context.Response.Cookies.Add(new HttpCookie(NoncePrefix + nonce, "N") { HttpOnly = true, Expires = DateTime.UtcNow.AddHours(1) });
            context.Response.StatusCode = 302;
            context.Response.RedirectLocation = message.CreateAuthenticationRequestUrl();
        }

        internal static void Callback(HttpContext context)
        {
            OpenIdConnectAuthenticationOptions options = OwinHttpModule.App?.Get<OpenIdConnectAuthenticationOptions>();
            if (options == null || context.Request.HttpMethod != "POST" || context.Request.Form["state"] == null
                || !string.Equals(context.Request.Url.AbsolutePath, new Uri(options.RedirectUri).AbsolutePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var message = new OpenIdConnectMessage(context.Request.Form.AllKeys.ToDictionary(k => k, k => new[] { context.Request.Form[k] }));
            try
            {
                string[] state = message.State.Split('.');
                if (state.Length != 2 || AccessToken.Sign(state[0]) != state[1])
                {
                    throw new OpenIdConnectProtocolInvalidStateException("The state is not one this app made.");
                }
                if (message.Error != null)
                {
                    throw new OpenIdConnectProtocolException(message.Error + ": " + message.ErrorDescription);
                }
                OpenIdConnectConfiguration configuration = Configuration(options);
                TokenValidationParameters parameters = (options.TokenValidationParameters ?? new TokenValidationParameters()).Clone();
                parameters.ValidAudience = options.ClientId;
                parameters.ValidIssuer = configuration.Issuer;
                parameters.IssuerSigningKeys = configuration.SigningKeys;
                parameters.AuthenticationType = OwinHttpModule.App.Get<CookieAuthenticationOptions>()?.AuthenticationType;
                ClaimsPrincipal principal = new JwtSecurityTokenHandler().ValidateToken(message.IdToken, parameters, out SecurityToken token);
                string nonce = ((JwtSecurityToken)token).Payload.Nonce;
                if (nonce == null || context.Request.Cookies[NoncePrefix + nonce] == null)
                {
                    throw new OpenIdConnectProtocolInvalidNonceException("IDX21323: the nonce is not one this browser was given.");
                }
                context.Response.Cookies.Add(new HttpCookie(NoncePrefix + nonce, "") { Expires = DateTime.UtcNow.AddDays(-1) });
                context.Response.Cookies.Add(new HttpCookie(OwinHttpModule.CookieName, AccessToken.Protect((ClaimsIdentity)principal.Identity, DateTime.UtcNow.AddDays(14))) { HttpOnly = true });
                context.Response.Redirect(Base64UrlEncoder.Decode(state[0]), false);
            }
            catch (Exception e)
            {
                var failed = new AuthenticationFailedNotification<OpenIdConnectMessage, OpenIdConnectAuthenticationOptions>(new OwinContext(new HttpContextWrapper(context))) { Exception = e };
                options.Notifications.AuthenticationFailed?.Invoke(failed).Wait();
                if (!failed.Handled)
                {
                    throw;
                }
            }
            context.ApplicationInstance.CompleteRequest();
        }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions
    {
        public string AuthenticationType { get; set; } = "Bearer";
        public bool AllowInsecureHttp { get; set; }
        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        public OAuthAuthorizationServerProvider Provider { get; set; } = new OAuthAuthorizationServerProvider();
    }

    public class OAuthBearerAuthenticationOptions
    {
        public string AuthenticationType { get; set; } = "Bearer";
    }

    /// <summary>The app's say on a token request; as in Katana, by default no client and no grant passes.</summary>
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.FromResult(0);
        }

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return Task.FromResult(0);
        }

        public virtual Task GrantClientCredentials(OAuthGrantClientCredentialsContext context)
        {
            return Task.FromResult(0);
        }
    }

    public class BaseOAuthContext
    {
        public BaseOAuthContext(OAuthAuthorizationServerOptions options)
        {
            Options = options;
        }

        public OAuthAuthorizationServerOptions Options { get; }
        public bool IsValidated { get; protected set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public void SetError(string error, string errorDescription = null)
        {
            Error = error;
            ErrorDescription = errorDescription;
            IsValidated = false;
        }

        public void Rejected()
        {
            IsValidated = false;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseOAuthContext
    {
        private readonly HttpRequestBase _request;

        public OAuthValidateClientAuthenticationContext(OAuthAuthorizationServerOptions options, HttpRequestBase request) : base(options)
        {
            _request = request;
        }

        public string ClientId { get; private set; }

        /// <summary>The client from the Authorization: Basic header.</summary>
        public bool TryGetBasicCredentials(out string clientId, out string clientSecret)
        {
            clientId = clientSecret = null;
            string header = _request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // A header that is not valid Base64 throws FormatException here, which fails the whole
            // token request. Katana catches that and returns false.
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
            if (pair.Length != 2 || pair[0].Length == 0)
            {
                return false;
            }
            ClientId = clientId = pair[0];
            clientSecret = pair[1];
            return true;
        }

        /// <summary>The client from the form's client_id and client_secret.</summary>
        public bool TryGetFormCredentials(out string clientId, out string clientSecret)
        {
            clientId = _request.Form["client_id"];
            clientSecret = _request.Form["client_secret"];
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = clientSecret = null;
                return false;
            }
            ClientId = clientId;
            return true;
        }

        public bool Validated(string clientId)
        {
            // ClientId must already have been set by a TryGet*Credentials call, and no error may
            // have been set. Katana's Validated(clientId) instead sets ClientId to the argument
            // and clears any earlier error.
            IsValidated = clientId == ClientId && Error == null;
            return IsValidated;
        }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseOAuthContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(OAuthAuthorizationServerOptions options, string clientId, string userName, string password) : base(options)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
        }

        public string ClientId { get; }
        public string UserName { get; }
        public string Password { get; }
        public ClaimsIdentity Identity { get; private set; }

        public bool Validated(ClaimsIdentity identity)
        {
            Identity = identity;
            IsValidated = identity != null;
            return IsValidated;
        }
    }

    public class OAuthGrantClientCredentialsContext : BaseOAuthContext
    {
        public OAuthGrantClientCredentialsContext(OAuthAuthorizationServerOptions options, string clientId) : base(options)
        {
            ClientId = clientId;
        }

        public string ClientId { get; }
        public ClaimsIdentity Identity { get; private set; }

        public bool Validated(ClaimsIdentity identity)
        {
            Identity = identity;
            IsValidated = identity != null;
            return IsValidated;
        }
    }
}
