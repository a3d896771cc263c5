// Stand-in for Microsoft.Graph v4's model classes (4.54.0 needs the unserved Microsoft.Graph.Core 2.x): only
// the properties the code reads or that the user import turns into columns; other JSON goes to AdditionalData.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public class Entity
    {
        public string Id { get; set; }
        [JsonExtensionData] public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class DirectoryObject : Entity { }

    public class User : DirectoryObject
    {
        public IEnumerable<string> BusinessPhones { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Department { get; set; }
        public string DisplayName { get; set; }
        public string EmployeeId { get; set; }
        public EmployeeOrgData EmployeeOrgData { get; set; }
        public string GivenName { get; set; }
        public string JobTitle { get; set; }
        public string Mail { get; set; }
        public string MobilePhone { get; set; }
        public string OfficeLocation { get; set; }
        public string PostalCode { get; set; }
        public SignInActivity SignInActivity { get; set; }
        public string State { get; set; }
        public string StreetAddress { get; set; }
        public string Surname { get; set; }
        public string UserPrincipalName { get; set; }
    }

    public class SignInActivity
    {
        public DateTimeOffset? LastSignInDateTime { get; set; }
    }

    public class EmployeeOrgData
    {
        public string CostCenter { get; set; }
        public string Division { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
    }

    public class Device : DirectoryObject
    {
        public DateTimeOffset? ApproximateLastSignInDateTime { get; set; }
        public string DeviceId { get; set; }
        public int? DeviceVersion { get; set; }
        public string DisplayName { get; set; }
        public DateTimeOffset? OnPremisesLastSyncDateTime { get; set; }
        public string OperatingSystem { get; set; }
        public string OperatingSystemVersion { get; set; }
        public IEnumerable<string> PhysicalIds { get; set; }
        [JsonConverter(typeof(PageConverter<DeviceRegisteredOwnersCollectionWithReferencesPage>))]
        public IDeviceRegisteredOwnersCollectionWithReferencesPage RegisteredOwners { get; set; }
        [JsonConverter(typeof(PageConverter<DeviceRegisteredUsersCollectionWithReferencesPage>))]
        public IDeviceRegisteredUsersCollectionWithReferencesPage RegisteredUsers { get; set; }
    }

    public class ManagedDevice : Entity
    {
        public string AzureADDeviceId { get; set; }
        public ConfigurationManagerClientEnabledFeatures ConfigurationManagerClientEnabledFeatures { get; set; }
        public string DeviceCategoryDisplayName { get; set; }
        public DeviceHealthAttestationState DeviceHealthAttestationState { get; set; }
        public string DeviceName { get; set; }
        public string EmailAddress { get; set; }
        public DateTimeOffset? EnrolledDateTime { get; set; }
        public string EthernetMacAddress { get; set; }
        public string Imei { get; set; }
        public DateTimeOffset? LastSyncDateTime { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Notes { get; set; }
        public string OperatingSystem { get; set; }
        public string OsVersion { get; set; }
        public long? PhysicalMemoryInBytes { get; set; }
        public string SerialNumber { get; set; }
        public string UserId { get; set; }
        public IEnumerable<User> Users { get; set; }
        public string WiFiMacAddress { get; set; }
    }

    public class ConfigurationManagerClientEnabledFeatures
    {
        public bool? CompliancePolicy { get; set; }
        public bool? DeviceConfiguration { get; set; }
        public bool? Inventory { get; set; }
        public bool? ModernApps { get; set; }
        public bool? ResourceAccess { get; set; }
        public bool? WindowsUpdateForBusiness { get; set; }
    }

    public class DeviceHealthAttestationState
    {
        public string BootDebugging { get; set; }
        public string ContentVersion { get; set; }
        public string DeviceHealthAttestationStatus { get; set; }
        public string HealthStatusMismatchInfo { get; set; }
        public DateTimeOffset? IssuedDateTime { get; set; }
        public string LastUpdateDateTime { get; set; }
        public string OperatingSystemKernelDebugging { get; set; }
        public string SafeMode { get; set; }
    }
}
