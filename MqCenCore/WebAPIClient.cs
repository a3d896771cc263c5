using MqUtilsNET;
using Newtonsoft.Json.Linq;
using System;
using System.Net;

namespace MqCenCore
{
    /// <summary>
    /// The client of the web app's API (ServiceCensusCore, at /connect of the installation's
    /// PublicURL unless another address is given) that the service and the importers call, with a
    /// logon token of the installation (SecurityToken) as its trusted logon.
    /// </summary>
    public class VIZORWebAPIClient
    {
        private readonly string _baseURL;

        /// <summary>The services whose pending actions the web app carries out.</summary>
        public enum Service
        {
            GoogleWorkpace = 1
        }

        public VIZORWebAPIClient(MqCensusSessionCore session, string baseURL)
        {
            string publicURL = session.PublicURL();
            // As the web app reads it: an address without the app's path ("connect") is the site's.
            _baseURL = !string.IsNullOrEmpty(baseURL) ? baseURL : publicURL.Contains("connect") ? publicURL : URI.Combine(publicURL, "connect");
        }

        /// <summary>
        /// Has the web app run the Microsoft (Entra ID / Intune) imports (MSAuth/SyncAll, which
        /// takes no options: the flag is not sent); whether it answers that they are done.
        /// </summary>
        public bool syncMS(bool wait)
        {
            try
            {
                using (var client = new WebClient())
                {
                    return (bool)JObject.Parse(client.DownloadString(URI.Combine(_baseURL, "MSAuth/SyncAll?token=" + SecurityToken.New())))["Result"];
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }

        /// <summary>Has the web app carry out the service's pending actions (for Google: GSuite/ExecutePendingActions).</summary>
        public void ExecutePendingActions(Service service)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.DownloadString(URI.Combine(_baseURL, "GSuite/ExecutePendingActions?token=" + SecurityToken.New()));
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }

    /// <summary>The same client under its other name.</summary>
    public class BRAVOVIOWebAPIClient : VIZORWebAPIClient
    {
        public BRAVOVIOWebAPIClient(MqCensusSessionCore session, string baseURL) : base(session, baseURL)
        {
        }
    }
}
