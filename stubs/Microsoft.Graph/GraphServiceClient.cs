// Stand-in for Microsoft.Graph v4 (4.54.0 needs the unserved Microsoft.Graph.Core 2.x): the client, request
// builders, requests and pages the code calls; each request is a real HTTP GET with JSON and a bearer token.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    /// <summary>
    /// The Graph client. BaseUrl: CENSUS_GRAPH_URL (this installation's setting for the local stand-in),
    /// else Graph's. Every request carries a bearer token from the credential for the scopes.
    /// </summary>
    public class GraphServiceClient
    {
        static readonly HttpClient Http = new HttpClient();
        internal static readonly JsonSerializer Json = JsonSerializer.Create(new JsonSerializerSettings
        { DateParseHandling = DateParseHandling.None, Converters = { new DirectoryObjectConverter() } });
        readonly TokenCredential credential;
        readonly string[] scopes;

        public GraphServiceClient(TokenCredential tokenCredential, IEnumerable<string> scopes = null)
        {
            credential = tokenCredential;
            this.scopes = (scopes ?? new[] { "https://graph.microsoft.com/.default" }).ToArray();
        }

        public string BaseUrl { get; set; } = Environment.GetEnvironmentVariable("CENSUS_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0";
        public GraphServiceDevicesCollectionRequestBuilder Devices => Builder<GraphServiceDevicesCollectionRequestBuilder>("devices");
        public GraphServiceGroupsCollectionRequestBuilder Groups => Builder<GraphServiceGroupsCollectionRequestBuilder>("groups");
        public GraphServiceUsersCollectionRequestBuilder Users => Builder<GraphServiceUsersCollectionRequestBuilder>("users");
        public DeviceManagementRequestBuilder DeviceManagement => Builder<DeviceManagementRequestBuilder>("deviceManagement");

        T Builder<T>(string segment) where T : BaseRequestBuilder, new() => new T { Client = this, Url = BaseUrl + "/" + segment };

        /// <summary>GETs the URL and reads the JSON answer; a non-2xx answer throws a ServiceException.</summary>
        internal async Task<T> SendAsync<T>(string url, CancellationToken cancellationToken)
        {
            AccessToken token = await credential.GetTokenAsync(new TokenRequestContext(scopes), cancellationToken).ConfigureAwait(false);
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);
            // Each request is sent once: the library's client passes requests through a handler
            // pipeline that retries throttled (429) and unavailable (503) answers, but here such
            // an answer throws a ServiceException at once.
            using (HttpResponseMessage response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    JToken error = body.TrimStart().StartsWith("{") ? JObject.Parse(body)["error"] : null;
                    // The message takes the form "NotFound: " followed by Graph's error code and
                    // message, built from the HttpStatusCode name.
                    throw new ServiceException($"{response.StatusCode}: {error?["code"]} {error?["message"]}".TrimEnd());
                }
                return Json.Deserialize<T>(new JsonTextReader(new StringReader(body)));
            }
        }
    }

    /// <summary>A failed request: the message holds the status name and Graph's error, repeated in the inner exception.</summary>
    public class ServiceException : Exception
    {
        /// <summary>
        /// This has no Error or StatusCode property, unlike the library's ServiceException, so a
        /// caller can read the status only from the message text.
        /// </summary>
        public ServiceException(string message) : base(message, new Exception(message)) { }
    }

    /// <summary>Graph.Core 2.x's page interface: the items of one answer.</summary>
    public interface ICollectionPage<T> : IList<T>
    {
        IList<T> CurrentPage { get; }
        IDictionary<string, object> AdditionalData { get; set; }
    }

    /// <summary>One page of a collection; NextPageRequest is null on the last page.</summary>
    public class CollectionPage<T, TPage> : List<T>, ICollectionPage<T>
    {
        public IList<T> CurrentPage => this;
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
        public CollectionRequest<T, TPage> NextPageRequest { get; set; }
    }

    public interface IGraphServiceDevicesCollectionPage : ICollectionPage<Device> { CollectionRequest<Device, IGraphServiceDevicesCollectionPage> NextPageRequest { get; } }
    public interface IGraphServiceGroupsCollectionPage : ICollectionPage<Group> { CollectionRequest<Group, IGraphServiceGroupsCollectionPage> NextPageRequest { get; } }
    public interface IDeviceManagementManagedDevicesCollectionPage : ICollectionPage<ManagedDevice> { CollectionRequest<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage> NextPageRequest { get; } }
    public interface IGroupMembersCollectionWithReferencesPage : ICollectionPage<DirectoryObject> { CollectionRequest<DirectoryObject, IGroupMembersCollectionWithReferencesPage> NextPageRequest { get; } }
    public interface IDeviceRegisteredOwnersCollectionWithReferencesPage : ICollectionPage<DirectoryObject> { CollectionRequest<DirectoryObject, IDeviceRegisteredOwnersCollectionWithReferencesPage> NextPageRequest { get; } }
    public interface IDeviceRegisteredUsersCollectionWithReferencesPage : ICollectionPage<DirectoryObject> { CollectionRequest<DirectoryObject, IDeviceRegisteredUsersCollectionWithReferencesPage> NextPageRequest { get; } }
    public class GraphServiceDevicesCollectionPage : CollectionPage<Device, IGraphServiceDevicesCollectionPage>, IGraphServiceDevicesCollectionPage { }
    public class GraphServiceGroupsCollectionPage : CollectionPage<Group, IGraphServiceGroupsCollectionPage>, IGraphServiceGroupsCollectionPage { }
    public class DeviceManagementManagedDevicesCollectionPage : CollectionPage<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage>, IDeviceManagementManagedDevicesCollectionPage { }
    public class GroupMembersCollectionWithReferencesPage : CollectionPage<DirectoryObject, IGroupMembersCollectionWithReferencesPage>, IGroupMembersCollectionWithReferencesPage { }
    public class DeviceRegisteredOwnersCollectionWithReferencesPage : CollectionPage<DirectoryObject, IDeviceRegisteredOwnersCollectionWithReferencesPage>, IDeviceRegisteredOwnersCollectionWithReferencesPage { }
    public class DeviceRegisteredUsersCollectionWithReferencesPage : CollectionPage<DirectoryObject, IDeviceRegisteredUsersCollectionWithReferencesPage>, IDeviceRegisteredUsersCollectionWithReferencesPage { }

    /// <summary>
    /// GET of a collection with optional $filter and $top; the answer's value becomes a page, and its
    /// @odata.nextLink the page's NextPageRequest (which GETs that absolute link).
    /// </summary>
    public class CollectionRequest<T, TPage>
    {
        readonly GraphServiceClient client;
        readonly string url;
        readonly Func<CollectionPage<T, TPage>> newPage;
        readonly List<string> query = new List<string>();

        internal CollectionRequest(GraphServiceClient client, string url, Func<CollectionPage<T, TPage>> newPage)
        {
            this.client = client; this.url = url; this.newPage = newPage;
        }

        public CollectionRequest<T, TPage> Filter(string value) { query.Add("$filter=" + Uri.EscapeDataString(value)); return this; }
        public CollectionRequest<T, TPage> Top(int value) { query.Add("$top=" + value); return this; }

        public async Task<TPage> GetAsync(CancellationToken cancellationToken = default)
        {
            Answer answer = await client.SendAsync<Answer>(query.Count == 0 ? url : url + "?" + string.Join("&", query), cancellationToken).ConfigureAwait(false);
            CollectionPage<T, TPage> page = newPage();
            page.AddRange(answer.Value);
            if (answer.NextLink != null) page.NextPageRequest = new CollectionRequest<T, TPage>(client, answer.NextLink, newPage);
            return (TPage)(object)page;
        }

        class Answer
        {
            public List<T> Value = new List<T>();
            [JsonProperty("@odata.nextLink")] public string NextLink;
        }
    }

    /// <summary>A builder holds the client and the URL built so far.</summary>
    public class BaseRequestBuilder
    {
        internal GraphServiceClient Client;
        internal string Url;
        internal T Builder<T>(string segment) where T : BaseRequestBuilder, new() => new T { Client = Client, Url = Url + "/" + segment };
    }

    public class CollectionRequestBuilder<T, TPage, TConcretePage> : BaseRequestBuilder where TConcretePage : CollectionPage<T, TPage>, new()
    {
        public CollectionRequest<T, TPage> Request() => new CollectionRequest<T, TPage>(Client, Url, () => new TConcretePage());
    }

    public class GraphServiceDevicesCollectionRequestBuilder : CollectionRequestBuilder<Device, IGraphServiceDevicesCollectionPage, GraphServiceDevicesCollectionPage>
    {
        public DeviceRequestBuilder this[string id] => Builder<DeviceRequestBuilder>(Uri.EscapeDataString(id));
    }

    public class DeviceRequestBuilder : BaseRequestBuilder
    {
        public DeviceRegisteredOwnersCollectionWithReferencesRequestBuilder RegisteredOwners => Builder<DeviceRegisteredOwnersCollectionWithReferencesRequestBuilder>("registeredOwners");
        public DeviceRegisteredUsersCollectionWithReferencesRequestBuilder RegisteredUsers => Builder<DeviceRegisteredUsersCollectionWithReferencesRequestBuilder>("registeredUsers");
    }

    public class DeviceRegisteredOwnersCollectionWithReferencesRequestBuilder : CollectionRequestBuilder<DirectoryObject, IDeviceRegisteredOwnersCollectionWithReferencesPage, DeviceRegisteredOwnersCollectionWithReferencesPage> { }
    public class DeviceRegisteredUsersCollectionWithReferencesRequestBuilder : CollectionRequestBuilder<DirectoryObject, IDeviceRegisteredUsersCollectionWithReferencesPage, DeviceRegisteredUsersCollectionWithReferencesPage> { }

    public class GraphServiceGroupsCollectionRequestBuilder : CollectionRequestBuilder<Group, IGraphServiceGroupsCollectionPage, GraphServiceGroupsCollectionPage>
    {
        public GroupRequestBuilder this[string id] => Builder<GroupRequestBuilder>(Uri.EscapeDataString(id));
    }

    public class GroupRequestBuilder : BaseRequestBuilder
    {
        public GroupMembersCollectionWithReferencesRequestBuilder Members => Builder<GroupMembersCollectionWithReferencesRequestBuilder>("members");
    }

    public class GroupMembersCollectionWithReferencesRequestBuilder : CollectionRequestBuilder<DirectoryObject, IGroupMembersCollectionWithReferencesPage, GroupMembersCollectionWithReferencesPage> { }

    public class DeviceManagementRequestBuilder : BaseRequestBuilder
    {
        public DeviceManagementManagedDevicesCollectionRequestBuilder ManagedDevices => Builder<DeviceManagementManagedDevicesCollectionRequestBuilder>("managedDevices");
    }

    public class DeviceManagementManagedDevicesCollectionRequestBuilder : CollectionRequestBuilder<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage, DeviceManagementManagedDevicesCollectionPage> { }

    public class GraphServiceUsersCollectionRequestBuilder : BaseRequestBuilder
    {
        public UserRequestBuilder this[string idOrUserPrincipalName] => Builder<UserRequestBuilder>(Uri.EscapeDataString(idOrUserPrincipalName));
    }

    public class UserRequestBuilder : BaseRequestBuilder
    {
        public DirectoryObjectWithReferenceRequestBuilder Manager => Builder<DirectoryObjectWithReferenceRequestBuilder>("manager");
    }

    public class DirectoryObjectWithReferenceRequestBuilder : BaseRequestBuilder
    {
        public DirectoryObjectWithReferenceRequest Request() => new DirectoryObjectWithReferenceRequest { Client = Client, Url = Url };
    }

    /// <summary>GET of one directory object (e.g. a manager); a 404 throws like any non-2xx answer.</summary>
    public class DirectoryObjectWithReferenceRequest : BaseRequestBuilder
    {
        public Task<DirectoryObject> GetAsync(CancellationToken cancellationToken = default) => Client.SendAsync<DirectoryObject>(Url, cancellationToken);
    }

    /// <summary>Reads a DirectoryObject as the type its @odata.type names (user, device, group).</summary>
    class DirectoryObjectConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(DirectoryObject);
        public override bool CanWrite => false;
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            JObject json = JObject.Load(reader);
            string type = (string)json["@odata.type"];
            // Only these three @odata.type values choose a subclass. Any other type, such as a
            // service principal, is read as a bare DirectoryObject with its fields in
            // AdditionalData, whereas the library builds the matching derived class.
            DirectoryObject result = type == "#microsoft.graph.user" ? new User() : type == "#microsoft.graph.device" ? new Device()
                : type == "#microsoft.graph.group" ? new Group() : new DirectoryObject();
            using (JsonReader fields = json.CreateReader()) serializer.Populate(fields, result);
            return result;
        }
    }

    /// <summary>Reads a JSON array embedded in an entity into the page class TConcretePage.</summary>
    class PageConverter<TConcretePage> : JsonConverter
    {
        public override bool CanConvert(Type objectType) => true;
        public override bool CanWrite => false;
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) => serializer.Deserialize<TConcretePage>(reader);
    }
}
