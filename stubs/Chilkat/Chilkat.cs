// Stand-in for Chilkat's HttpRequest and JsonObject (commercial, not served): the members the web
// app calls, handing on to the framework's URL encoding and Newtonsoft.Json.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Chilkat
{
    /// <summary>An HTTP request's parameters, here only to be sent as a URL-encoded query.</summary>
    public class HttpRequest
    {
        private readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();

        public void AddParam(string name, string value)
        {
            _params.Add(new KeyValuePair<string, string>(name, value));
        }

        public string GetUrlEncodedParams()
        {
            return string.Join("&", _params.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value)));
        }
    }

    /// <summary>A JSON object's members read by name.</summary>
    public class JsonObject
    {
        private JObject _json = new JObject();

        public bool Load(string json)
        {
            try
            {
                _json = JObject.Parse(json);
                return true;
            }
            catch (Newtonsoft.Json.JsonReaderException)
            {
                return false;
            }
        }

        public bool HasMember(string name)
        {
            return _json[name] != null;
        }

        /// <summary>The member as a string; null when there is none.</summary>
        public string StringOf(string name)
        {
            return (string)_json[name];
        }
    }
}
