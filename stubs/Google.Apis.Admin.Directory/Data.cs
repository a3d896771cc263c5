// Stand-in for the data classes of Google.Apis.Admin.Directory.directory_v1 (not served on
// NuGet): the members the code reads, under the names of the Admin SDK's JSON.
using System;
using System.Collections.Generic;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    /// <summary>A Chrome OS device; the DateTime? members read and write their Raw JSON text.</summary>
    public class ChromeOsDevice
    {
        /// <summary>
        /// This stub declares only some of the library's ChromeOsDevice properties. JSON fields the
        /// real class maps, such as cpuStatusReports or systemRamTotal, are dropped when a device
        /// is read here.
        /// </summary>
        [JsonProperty("deviceId")] public string DeviceId { get; set; }
        [JsonProperty("serialNumber")] public string SerialNumber { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("model")] public string Model { get; set; }
        [JsonProperty("annotatedUser")] public string AnnotatedUser { get; set; }
        [JsonProperty("annotatedAssetId")] public string AnnotatedAssetId { get; set; }
        [JsonProperty("annotatedLocation")] public string AnnotatedLocation { get; set; }
        [JsonProperty("notes")] public string Notes { get; set; }
        [JsonProperty("orgUnitPath")] public string OrgUnitPath { get; set; }
        [JsonProperty("osVersion")] public string OsVersion { get; set; }
        [JsonProperty("firmwareVersion")] public string FirmwareVersion { get; set; }
        [JsonProperty("platformVersion")] public string PlatformVersion { get; set; }
        [JsonProperty("macAddress")] public string MacAddress { get; set; }
        [JsonProperty("ethernetMacAddress")] public string EthernetMacAddress { get; set; }
        [JsonProperty("meid")] public string Meid { get; set; }
        [JsonProperty("orderNumber")] public string OrderNumber { get; set; }
        [JsonProperty("bootMode")] public string BootMode { get; set; }
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("etag")] public string ETag { get; set; }
        [JsonProperty("willAutoRenew")] public bool? WillAutoRenew { get; set; }
        [JsonProperty("autoUpdateExpiration")] public long? AutoUpdateExpiration { get; set; }
        [JsonProperty("lastSync")] public string LastSyncRaw { get; set; }
        [JsonIgnore] public DateTime? LastSync { get => Utilities.GetDateTimeFromString(LastSyncRaw); set => LastSyncRaw = Utilities.GetStringFromDateTime(value); }
        [JsonProperty("lastEnrollmentTime")] public string LastEnrollmentTimeRaw { get; set; }
        [JsonIgnore] public DateTime? LastEnrollmentTime { get => Utilities.GetDateTimeFromString(LastEnrollmentTimeRaw); set => LastEnrollmentTimeRaw = Utilities.GetStringFromDateTime(value); }
        [JsonProperty("supportEndDate")] public string SupportEndDateRaw { get; set; }
        [JsonIgnore] public DateTime? SupportEndDate { get => Utilities.GetDateTimeFromString(SupportEndDateRaw); set => SupportEndDateRaw = Utilities.GetStringFromDateTime(value); }
        [JsonProperty("activeTimeRanges")] public IList<ActiveTimeRangesData> ActiveTimeRanges { get; set; }
        [JsonProperty("lastKnownNetwork")] public IList<LastKnownNetworkData> LastKnownNetwork { get; set; }
        [JsonProperty("recentUsers")] public IList<RecentUsersData> RecentUsers { get; set; }

        public class ActiveTimeRangesData
        {
            [JsonProperty("date")] public string Date { get; set; }
            [JsonProperty("activeTime")] public int? ActiveTime { get; set; }
        }
        public class LastKnownNetworkData
        {
            [JsonProperty("ipAddress")] public string IpAddress { get; set; }
            [JsonProperty("wanIpAddress")] public string WanIpAddress { get; set; }
        }
        public class RecentUsersData
        {
            [JsonProperty("email")] public string Email { get; set; }
        }
    }

    public class ChromeOsDevices
    {
        [JsonProperty("chromeosdevices")] public IList<ChromeOsDevice> Chromeosdevices { get; set; }
        [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
    }

    public class ChromeOsDeviceAction
    {
        [JsonProperty("action")] public string Action { get; set; }
        [JsonProperty("deprovisionReason")] public string DeprovisionReason { get; set; }
    }

    public class ChromeOsMoveDevicesToOu
    {
        [JsonProperty("deviceIds")] public IList<string> DeviceIds { get; set; }
    }

    public class DirectoryChromeosdevicesIssueCommandRequest
    {
        [JsonProperty("commandType")] public string CommandType { get; set; }
    }

    public class DirectoryChromeosdevicesIssueCommandResponse
    {
        [JsonProperty("commandId")] public long? CommandId { get; set; }
    }

    /// <summary>Named by the code's mobile-device listing, which returns none.</summary>
    public class MobileDevice { }

    public class Customer
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("customerDomain")] public string CustomerDomain { get; set; }
        [JsonProperty("postalAddress")] public CustomerPostalAddress PostalAddress { get; set; }
    }

    public class CustomerPostalAddress
    {
        [JsonProperty("organizationName")] public string OrganizationName { get; set; }
        [JsonProperty("countryCode")] public string CountryCode { get; set; }
    }

    /// <summary>One domain of the account (the API names the list Domains2).</summary>
    public class Domains
    {
        [JsonProperty("domainName")] public string DomainName { get; set; }
        [JsonProperty("isPrimary")] public bool? IsPrimary { get; set; }
    }

    public class Domains2
    {
        [JsonProperty("domains")] public IList<Domains> Domains { get; set; }
    }

    public class Group
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
    }

    public class Groups
    {
        [JsonProperty("groups")] public IList<Group> GroupsValue { get; set; }
        [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
    }

    public class Member
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
    }

    public class Members
    {
        [JsonProperty("members")] public IList<Member> MembersValue { get; set; }
        [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
    }

    /// <summary>An organizational unit of the Workspace account.</summary>
    public class OrgUnit
    {
        [JsonProperty("orgUnitId")] public string OrgUnitId { get; set; }
        [JsonProperty("orgUnitPath")]
        public string OrgUnitPath { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("parentOrgUnitPath")] public string ParentOrgUnitPath { get; set; }
    }

    public class OrgUnits
    {
        [JsonProperty("organizationUnits")] public IList<OrgUnit> OrganizationUnits { get; set; }
    }

    /// <summary>A user; the importer turns every public property into a column. Locations is the
    /// raw JSON (the code parses its text as a list of UserLocation).</summary>
    public class User
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("primaryEmail")] public string PrimaryEmail { get; set; }
        [JsonProperty("name")] public UserName Name { get; set; }
        [JsonProperty("orgUnitPath")] public string OrgUnitPath { get; set; }
        [JsonProperty("archived")] public bool? Archived { get; set; }
        [JsonProperty("suspended")] public bool? Suspended { get; set; }
        [JsonProperty("thumbnailPhotoUrl")] public string ThumbnailPhotoUrl { get; set; }
        [JsonProperty("lastLoginTime")] public string LastLoginTimeRaw { get; set; }
        [JsonIgnore] public DateTime? LastLoginTime { get => Utilities.GetDateTimeFromString(LastLoginTimeRaw); set => LastLoginTimeRaw = Utilities.GetStringFromDateTime(value); }
        [JsonProperty("notes")] public object Notes { get; set; }
        /// <summary>
        /// Addresses, Organizations, ExternalIds and Phones are typed lists in this stub. The
        /// library's User declares them as object holding the raw JSON, as it does Notes and
        /// Locations.
        /// </summary>
        [JsonProperty("addresses")] public IList<UserAddress> Addresses { get; set; }
        [JsonProperty("organizations")] public IList<UserOrganization> Organizations { get; set; }
        [JsonProperty("externalIds")] public IList<UserExternalId> ExternalIds { get; set; }
        [JsonProperty("phones")] public IList<UserPhone> Phones { get; set; }
        [JsonProperty("locations")] public object Locations { get; set; }
    }

    public class UserName
    {
        [JsonProperty("givenName")] public string GivenName { get; set; }
        [JsonProperty("familyName")] public string FamilyName { get; set; }
    }

    public class UserAddress
    {
        [JsonProperty("primary")] public bool? Primary { get; set; }
        [JsonProperty("country")] public string Country { get; set; }
        [JsonProperty("region")] public string Region { get; set; }
        [JsonProperty("postalCode")] public string PostalCode { get; set; }
        [JsonProperty("locality")] public string Locality { get; set; }
        [JsonProperty("streetAddress")] public string StreetAddress { get; set; }
    }

    public class UserOrganization
    {
        [JsonProperty("primary")] public bool? Primary { get; set; }
        [JsonProperty("department")] public string Department { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
    }

    public class UserExternalId
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
    }

    public class UserPhone
    {
        [JsonProperty("value")] public string Value { get; set; }
    }

    public class UserLocation
    {
        [JsonProperty("area")] public string Area { get; set; }
        [JsonProperty("buildingId")] public string BuildingId { get; set; }
        [JsonProperty("floorName")] public string FloorName { get; set; }
        [JsonProperty("floorSection")] public string FloorSection { get; set; }
        [JsonProperty("deskCode")] public string DeskCode { get; set; }
    }

    public class Users
    {
        [JsonProperty("users")] public IList<User> UsersValue { get; set; }
        [JsonProperty("nextPageToken")] public string NextPageToken { get; set; }
    }
}
