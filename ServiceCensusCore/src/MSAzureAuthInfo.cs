/*
 * Holds the sign-in settings for a Microsoft Azure connection as plain properties, with no checks.
 */
using System.Security;

namespace ServiceCensusCore
{
    public class MSAzureAuthInfo
    {
        public string Authority { get; set; }
        public string ClientId { get; set; }
        public string TenantId { get; set; }
        public string RedirectUri { get; set; }
        public string SecretId { get; set; }
        /// <summary>
        /// Only code in this assembly can set this value; others can only read it.
        /// </summary>
        public string RedirectUriToken { get; internal set; }
    }
}
