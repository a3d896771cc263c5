// Stand-in for Google.Apis.Admin.Directory.directory_v1 (not served on NuGet): the service, requests
// and resources the code calls; each request is a real HTTP call through the Google.Apis core.
using System;
using System.Collections.Generic;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Admin.Directory.directory_v1
{
    /// <summary>
    /// The Admin SDK Directory service. Base URI: the initializer's, else CENSUS_GOOGLE_URL (this
    /// installation's setting for the local stand-in), else Google's.
    /// </summary>
    public class DirectoryService : BaseClientService
    {
        /// <summary>
        /// Only these eight resources are built; the library's DirectoryService also has others,
        /// such as Mobiledevices, Roles and Schemas, which this stub lacks.
        /// </summary>
        public DirectoryService(Initializer initializer) : base(initializer)
        {
            Chromeosdevices = new ChromeosdevicesResource(this);
            Customer = new CustomerResource(this);
            Customers = new CustomersResource(this);
            Domains = new DomainsResource(this);
            Groups = new GroupsResource(this);
            Members = new MembersResource(this);
            Orgunits = new OrgunitsResource(this);
            Users = new UsersResource(this);
        }

        public override string Name => "admin";
        public override string BaseUri => BaseUriOverride ?? Environment.GetEnvironmentVariable("CENSUS_GOOGLE_URL") ?? "https://admin.googleapis.com/";
        public override string BasePath => "";
        public override IList<string> Features => new string[0];

        public ChromeosdevicesResource Chromeosdevices { get; }
        public CustomerResource Customer { get; }
        public CustomersResource Customers { get; }
        public DomainsResource Domains { get; }
        public GroupsResource Groups { get; }
        public MembersResource Members { get; }
        public OrgunitsResource Orgunits { get; }
        public UsersResource Users { get; }

        /// <summary>
        /// The strings match the library's constants of the same names. The library's Scope class
        /// has more, such as the read-write user and group scopes, which are absent here.
        /// </summary>
        public static class Scope
        {
            public const string AdminDirectoryDeviceChromeos = "https://www.googleapis.com/auth/admin.directory.device.chromeos";
            public const string AdminDirectoryDeviceMobile = "https://www.googleapis.com/auth/admin.directory.device.mobile";
            public const string AdminDirectoryDeviceMobileAction = "https://www.googleapis.com/auth/admin.directory.device.mobile.action";
            public const string AdminDirectoryDeviceMobileReadonly = "https://www.googleapis.com/auth/admin.directory.device.mobile.readonly";
            public const string AdminDirectoryCustomerReadonly = "https://www.googleapis.com/auth/admin.directory.customer.readonly";
            public const string AdminDirectoryDomainReadonly = "https://www.googleapis.com/auth/admin.directory.domain.readonly";
            public const string AdminDirectoryGroupReadonly = "https://www.googleapis.com/auth/admin.directory.group.readonly";
            public const string AdminDirectoryGroupMemberReadonly = "https://www.googleapis.com/auth/admin.directory.group.member.readonly";
            public const string AdminDirectoryOrgunit = "https://www.googleapis.com/auth/admin.directory.orgunit";
            public const string AdminDirectoryUserReadonly = "https://www.googleapis.com/auth/admin.directory.user.readonly";
        }
    }

    /// <summary>
    /// A Directory request. InitParameters registers each [RequestParameter] property of the
    /// request (path ones required), so the core puts it in the path or the query.
    /// </summary>
    public abstract class DirectoryBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        /// <summary>
        /// Unlike the library's base request, this one has none of the standard query parameters
        /// such as Fields, Alt, QuotaUser or PrettyPrint, so a caller cannot trim or reshape a
        /// response through them.
        /// </summary>
        protected DirectoryBaseServiceRequest(IClientService service) : base(service) { InitParameters(); }

        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (var p in GetType().GetProperties())
            {
                var a = p.GetCustomAttribute<RequestParameterAttribute>();
                if (a == null) continue;
                bool path = a.Type == RequestParameterType.Path;
                RequestParameters.Add(a.Name, new Parameter { Name = a.Name, IsRequired = path, ParameterType = path ? "path" : "query" });
            }
        }
    }

    public class ChromeosdevicesResource
    {
        private readonly IClientService service;
        public ChromeosdevicesResource(IClientService service) { this.service = service; }

        public virtual ListRequest List(string customerId) => new ListRequest(service) { CustomerId = customerId };
        public virtual MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath) =>
            new MoveDevicesToOuRequest(service) { Body = body, CustomerId = customerId, OrgUnitPath = orgUnitPath };
        public virtual UpdateRequest Update(ChromeOsDevice body, string customerId, string deviceId) =>
            new UpdateRequest(service) { Body = body, CustomerId = customerId, DeviceId = deviceId };
        public virtual ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId) =>
            new ActionRequest(service) { Body = body, CustomerId = customerId, ResourceId = resourceId };

        public class ListRequest : DirectoryBaseServiceRequest<ChromeOsDevices>
        {
            public ListRequest(IClientService service) : base(service) { }
            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; set; }
            [RequestParameter("maxResults", RequestParameterType.Query)] public virtual int? MaxResults { get; set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Query)] public virtual string OrgUnitPath { get; set; }
            [RequestParameter("includeChildOrgunits", RequestParameterType.Query)] public virtual bool? IncludeChildOrgunits { get; set; }
            [RequestParameter("orderBy", RequestParameterType.Query)] public virtual OrderByEnum? OrderBy { get; set; }
            [RequestParameter("projection", RequestParameterType.Query)] public virtual ProjectionEnum? Projection { get; set; }
            [RequestParameter("sortOrder", RequestParameterType.Query)] public virtual SortOrderEnum? SortOrder { get; set; }
            [RequestParameter("query", RequestParameterType.Query)] public virtual string Query { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }
            /// <summary>
            /// Only serialNumber exists here. The library's OrderByEnum also offers
            /// annotatedLocation, annotatedUser, lastSync, notes and status.
            /// </summary>
            public enum OrderByEnum { [StringValue("serialNumber")] SerialNumber }
            public enum ProjectionEnum { [StringValue("BASIC")] BASIC, [StringValue("FULL")] FULL }
            /// <summary>
            /// Only ASCENDING exists here, while the library's SortOrderEnum also has DESCENDING,
            /// so a device list from this stub cannot be asked for in descending order.
            /// </summary>
            public enum SortOrderEnum { [StringValue("ASCENDING")] ASCENDING }
            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos";
        }

        public class MoveDevicesToOuRequest : DirectoryBaseServiceRequest<string>
        {
            public MoveDevicesToOuRequest(IClientService service) : base(service) { }
            public ChromeOsMoveDevicesToOu Body { get; set; }
            protected override object GetBody() => Body;
            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Query)] public virtual string OrgUnitPath { get; set; }
            public override string MethodName => "moveDevicesToOu";
            public override string HttpMethod => "POST";
            public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos/moveDevicesToOu";
        }

        public class UpdateRequest : DirectoryBaseServiceRequest<ChromeOsDevice>
        {
            public UpdateRequest(IClientService service) : base(service) { }
            public ChromeOsDevice Body { get; set; }
            protected override object GetBody() => Body;
            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; set; }
            [RequestParameter("deviceId", RequestParameterType.Path)] public virtual string DeviceId { get; set; }
            public override string MethodName => "update";
            public override string HttpMethod => "PUT";
            public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos/{deviceId}";
        }

        public class ActionRequest : DirectoryBaseServiceRequest<string>
        {
            public ActionRequest(IClientService service) : base(service) { }
            public ChromeOsDeviceAction Body { get; set; }
            protected override object GetBody() => Body;
            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; set; }
            [RequestParameter("resourceId", RequestParameterType.Path)] public virtual string ResourceId { get; set; }
            public override string MethodName => "action";
            public override string HttpMethod => "POST";
            public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos/{resourceId}/action";
        }
    }

    /// <summary>customer.devices.chromeos: the command call.</summary>
    public class CustomerResource
    {
        /// <summary>
        /// Only IssueCommand is reachable here. The library's customer.devices.chromeos resource
        /// also offers more, such as batchChangeStatus and a commands sub-resource.
        /// </summary>
        public CustomerResource(IClientService service) { Devices = new DevicesResource(service); }
        public virtual DevicesResource Devices { get; }

        public class DevicesResource
        {
            public DevicesResource(IClientService service) { Chromeos = new ChromeosResource(service); }
            public virtual ChromeosResource Chromeos { get; }

            public class ChromeosResource
            {
                private readonly IClientService service;
                public ChromeosResource(IClientService service) { this.service = service; }

                public virtual IssueCommandRequest IssueCommand(DirectoryChromeosdevicesIssueCommandRequest body, string customerId, string deviceId) =>
                    new IssueCommandRequest(service) { Body = body, CustomerId = customerId, DeviceId = deviceId };

                public class IssueCommandRequest : DirectoryBaseServiceRequest<DirectoryChromeosdevicesIssueCommandResponse>
                {
                    public IssueCommandRequest(IClientService service) : base(service) { }
                    public DirectoryChromeosdevicesIssueCommandRequest Body { get; set; }
                    protected override object GetBody() => Body;
                    [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; set; }
                    [RequestParameter("deviceId", RequestParameterType.Path)] public virtual string DeviceId { get; set; }
                    public override string MethodName => "issueCommand";
                    public override string HttpMethod => "POST";
                    public override string RestPath => "admin/directory/v1/customer/{customerId}/devices/chromeos/{deviceId}:issueCommand";
                }
            }
        }
    }

    public class CustomersResource
    {
        private readonly IClientService service;
        public CustomersResource(IClientService service) { this.service = service; }

        public virtual GetRequest Get(string customerKey) => new GetRequest(service) { CustomerKey = customerKey };

        public class GetRequest : DirectoryBaseServiceRequest<Data.Customer>
        {
            public GetRequest(IClientService service) : base(service) { }
            [RequestParameter("customerKey", RequestParameterType.Path)] public virtual string CustomerKey { get; set; }
            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "admin/directory/v1/customers/{customerKey}";
        }
    }

    public class DomainsResource
    {
        private readonly IClientService service;
        public DomainsResource(IClientService service) { this.service = service; }

        public virtual ListRequest List(string customer) => new ListRequest(service) { Customer = customer };

        public class ListRequest : DirectoryBaseServiceRequest<Domains2>
        {
            public ListRequest(IClientService service) : base(service) { }
            [RequestParameter("customer", RequestParameterType.Path)] public virtual string Customer { get; set; }
            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "admin/directory/v1/customer/{customer}/domains";
        }
    }

    public class GroupsResource
    {
        private readonly IClientService service;
        public GroupsResource(IClientService service) { this.service = service; }

        public virtual ListRequest List() => new ListRequest(service);

        /// <summary>
        /// The library's groups list request also has OrderBy and SortOrder, which this stub leaves
        /// out, so groups come in whatever order the server gives.
        /// </summary>
        public class ListRequest : DirectoryBaseServiceRequest<Data.Groups>
        {
            public ListRequest(IClientService service) : base(service) { }
            [RequestParameter("customer", RequestParameterType.Query)] public virtual string Customer { get; set; }
            [RequestParameter("domain", RequestParameterType.Query)] public virtual string Domain { get; set; }
            [RequestParameter("userKey", RequestParameterType.Query)] public virtual string UserKey { get; set; }
            [RequestParameter("query", RequestParameterType.Query)] public virtual string Query { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }
            [RequestParameter("maxResults", RequestParameterType.Query)] public virtual int? MaxResults { get; set; }
            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "admin/directory/v1/groups";
        }
    }

    public class MembersResource
    {
        private readonly IClientService service;
        public MembersResource(IClientService service) { this.service = service; }

        public virtual ListRequest List(string groupKey) => new ListRequest(service) { GroupKey = groupKey };

        public class ListRequest : DirectoryBaseServiceRequest<Data.Members>
        {
            public ListRequest(IClientService service) : base(service) { }
            [RequestParameter("groupKey", RequestParameterType.Path)] public virtual string GroupKey { get; set; }
            [RequestParameter("maxResults", RequestParameterType.Query)] public virtual int? MaxResults { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }
            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "admin/directory/v1/groups/{groupKey}/members";
        }
    }

    public class OrgunitsResource
    {
        private readonly IClientService service;
        public OrgunitsResource(IClientService service) { this.service = service; }

        public virtual GetRequest Get(string customerId, string orgUnitPath) => new GetRequest(service) { CustomerId = customerId, OrgUnitPath = orgUnitPath };
        public virtual ListRequest List(string customerId) => new ListRequest(service) { CustomerId = customerId };

        public class GetRequest : DirectoryBaseServiceRequest<OrgUnit>
        {
            public GetRequest(IClientService service) : base(service) { }
            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Path)] public virtual string OrgUnitPath { get; set; }
            public override string MethodName => "get";
            public override string HttpMethod => "GET";
            public override string RestPath => "admin/directory/v1/customer/{customerId}/orgunits/{+orgUnitPath}";
        }

        public class ListRequest : DirectoryBaseServiceRequest<OrgUnits>
        {
            public ListRequest(IClientService service) : base(service) { }
            [RequestParameter("customerId", RequestParameterType.Path)] public virtual string CustomerId { get; set; }
            [RequestParameter("orgUnitPath", RequestParameterType.Query)] public virtual string OrgUnitPath { get; set; }
            [RequestParameter("type", RequestParameterType.Query)] public virtual TypeEnum? Type { get; set; }
            /// <summary>
            /// Only All exists here. The library's TypeEnum also has Children and
            /// AllIncludingParent, so a caller of this stub cannot ask for just the immediate
            /// children or include the parent unit.
            /// </summary>
            public enum TypeEnum { [StringValue("all")] All }
            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "admin/directory/v1/customer/{customerId}/orgunits";
        }
    }

    public class UsersResource
    {
        private readonly IClientService service;
        public UsersResource(IClientService service) { this.service = service; }

        public virtual ListRequest List() => new ListRequest(service);
        public virtual UpdateRequest Update(User body, string userKey) => new UpdateRequest(service) { Body = body, UserKey = userKey };

        /// <summary>
        /// The library's request also has Domain, ShowDeleted, SortOrder, Event and
        /// CustomFieldMask, which are absent here. A list can therefore be scoped by customer only
        /// and is never asked for in descending order.
        /// </summary>
        public class ListRequest : DirectoryBaseServiceRequest<Data.Users>
        {
            public ListRequest(IClientService service) : base(service) { }
            [RequestParameter("customer", RequestParameterType.Query)] public virtual string Customer { get; set; }
            [RequestParameter("maxResults", RequestParameterType.Query)] public virtual int? MaxResults { get; set; }
            [RequestParameter("orderBy", RequestParameterType.Query)] public virtual OrderByEnum? OrderBy { get; set; }
            [RequestParameter("projection", RequestParameterType.Query)] public virtual ProjectionEnum? Projection { get; set; }
            [RequestParameter("query", RequestParameterType.Query)] public virtual string Query { get; set; }
            [RequestParameter("viewType", RequestParameterType.Query)] public virtual ViewTypeEnum? ViewType { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }
            /// <summary>
            /// The library's enums have more values: OrderBy also has email and familyName,
            /// Projection has basic and custom, and ViewType has domain_public. Each is cut down to
            /// one value here.
            /// </summary>
            public enum OrderByEnum { [StringValue("givenName")] GivenName }
            public enum ProjectionEnum { [StringValue("full")] Full }
            public enum ViewTypeEnum { [StringValue("admin_view")] AdminView }
            public override string MethodName => "list";
            public override string HttpMethod => "GET";
            public override string RestPath => "admin/directory/v1/users";
        }

        public class UpdateRequest : DirectoryBaseServiceRequest<User>
        {
            public UpdateRequest(IClientService service) : base(service) { }
            public User Body { get; set; }
            protected override object GetBody() => Body;
            [RequestParameter("userKey", RequestParameterType.Path)] public virtual string UserKey { get; set; }
            public override string MethodName => "update";
            public override string HttpMethod => "PUT";
            public override string RestPath => "admin/directory/v1/users/{userKey}";
        }
    }
}
