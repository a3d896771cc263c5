/*
 * Turns Microsoft Graph device objects into asset records and pages through the Graph device list
 * for the import. FillSpecificData runs once per device: it copies identity, name and OS fields
 * onto the target, then calls the helpers, two of which (SetOwner, SetUsers) make further blocking
 * Graph requests per device. SetOwner runs before SetUsers, so an owner matched to a user account
 * takes PrimaryUser first. Each helper catches and logs its own exceptions, so one bad field
 * leaves the rest of the conversion running. GetPageToImport hands out the current page and
 * advances the ref cursor to the next one.
 */
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace RecordImporter
{
    public partial class AzureDevice : AssetConverter<Device, IGraphServiceDevicesCollectionPage>
    {
        /// <summary>
        /// Looks the owner up by Graph object ID as external ID first, and by email only when that
        /// finds nothing. It returns null when neither matches or when a lookup throws, because the
        /// exception is logged and swallowed; if the ID lookup throws, the email lookup is not
        /// tried.
        /// </summary>
        private UserAccount FindUser(User owner)
        {
            UserAccount result = null;

            try
            {
                if (owner.Id != null)
                {
                    result = this._session.UserAccounts.FirstWithExternalID(owner.Id);
                }
                if (owner.Mail != null && result == null)
                {
                    result = _session.UserAccounts.FirstWithEmail(owner.Mail);
                }
            }
            catch (Exception e1)
            {
                MqEventLog.LogError("Error on bringing User data" + e1);
            }
            return result;
        }

        /// <summary>
        /// Appends a numbered list of the physical IDs to Notes: two IDs give a header line
        /// followed by "[0] text:" and "[1] text:" lines with each value. The text is added only
        /// after the loop, so a null sequence throws inside foreach, is logged, and leaves Notes
        /// unchanged.
        /// </summary>
        private void ParsePhysicalIds(AssetBase assetToImport, IEnumerable<string> physicalIds)
        {
            try
            {
                StringBuilder importData = new StringBuilder();
                importData.Append("\nParsing PhysicalIds");
                int c = 0;
                foreach (var physicalid in physicalIds)
                {

                    String tempvalue = physicalid.ToString();
                    importData.Append("\n[" + c + "] text:" + tempvalue);
                    c++;
                }
                assetToImport.Notes += importData.ToString();
            }
            catch (Exception e1)
            {
                MqEventLog.LogError(e1);
            }
        }

        private void SetActiveTimes(Device assetSrc, AssetBase assetToImport)
        {
            try
            {
                // Stores the same on-premises sync time that FillSpecificData also writes as
                // Source_Timestamp.
                assetToImport.AdditionalData.Add(Asset.DtsFields.ActiveTimes, assetSrc.OnPremisesLastSyncDateTime);
            }
            catch (Exception e1)
            {
                MqEventLog.LogError(e1);
            }
        }

        /// <summary>
        /// Maps selected entries of the Graph extra-property dictionary onto asset fields by exact,
        /// case-sensitive key; entries with other keys or null values are ignored. One try covers
        /// the whole loop, so the first entry that throws, such as a date that will not parse,
        /// stops the mapping of every entry after it.
        /// </summary>
        private void SetAdditionalData(Device assetSrc, AssetBase assetToImport)
        {
            try
            {
                foreach (var value in assetSrc.AdditionalData)
                {
                    var key = value.Key;
                    if (value.Value != null)
                    {
                        var val = value.Value.ToString();
                        switch (key)
                        {
                            case "createdDateTime":
                                // The date is parsed with en-US rules, so month comes before day
                                // in slash-separated text; text that does not parse throws
                                // FormatException into the outer catch.
                                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Enrollment_Time, DateTime.Parse(val, new CultureInfo("en-US")));
                                break;
                            case "deviceCategory":
                                if (!string.IsNullOrEmpty(val))
                                {
                                    // Only two exact category texts are special: "Virtual Machine"
                                    // marks the asset virtual and leaves AssetType unchanged,
                                    // "IPad" sets type 19, and any other category sets type 1 and
                                    // is also kept as Assignee_Category.
                                    switch (val.ToString())
                                    {
                                        case "Virtual Machine":
                                            assetToImport.AdditionalData.Add(Asset.DtsFields.Is_Virtual, MqUtilsNET.YesNo.Values.Yes);
                                            break;
                                        case "IPad":
                                            assetToImport.AssetType = 19;
                                            break;
                                        default:
                                            assetToImport.AssetType = 1;
                                            assetToImport.AdditionalData.Add(Asset.DtsFields.Assignee_Category, val);
                                            break;
                                    }

                                }
                                break;
                            case "extensionAttributes":
                                if (!string.IsNullOrEmpty(val))
                                {
                                    // The whole key/value entry, not just its text, is passed on.
                                    AzureImporter.ParseExtensionAttributes(assetToImport, value);
                                }
                                break;
                            case "DomainName":
                                if (!string.IsNullOrEmpty(val))
                                {
                                    assetToImport.AdditionalData.Add(Asset.DtsFields.Domain_Name, val);
                                }
                                break;
                            case "managementType":
                                if (!string.IsNullOrEmpty(val))
                                {
                                    assetToImport.AdditionalData.Add(Asset.DtsFields.Managed, val);
                                }
                                break;
                            case "manufacturer":
                                if (!string.IsNullOrEmpty(val))
                                {
                                    assetToImport.AdditionalData.Add(Asset.DtsFields.Manufacturer, val);
                                }
                                break;
                            case "model":
                                if (!string.IsNullOrEmpty(val))
                                {
                                    assetToImport.AdditionalData.Add(Asset.DtsFields.Model, val);
                                }
                                break;
                            case "registrationDateTime":
                                if (!string.IsNullOrEmpty(val))
                                {
                                    assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Parse(val, new CultureInfo("en-US")));
                                }
                                break;
                            default:
                                break;
                        }
                       
                    }
                }
            }
            catch (Exception e1)
            {
                MqEventLog.LogError(e1);
            }
        }

        private void SetLastSign(DateTimeOffset value, AssetBase assetToImport)
        {
            try
            {
                // DateTimeOffset.DateTime keeps the clock time and drops the offset without
                // converting to UTC: a sign-in at 10:00 +02:00 is stored as 10:00.
                assetToImport.AdditionalData.Add(Asset.DtsFields.LastActiveTime, value.DateTime);
            }
            catch (Exception e1)
            {
                MqEventLog.LogError(e1);
            }
        }

        private void SetOwner(AssetBase assetToImport, Device assetSrc)
        {
            try
            {
                Task<IDeviceRegisteredOwnersCollectionWithReferencesPage> ownersTask = _graphSvcClient.Devices[assetSrc.Id].RegisteredOwners.Request().GetAsync();
                _connector.WaitForTask(ownersTask);
                // Status is checked before Result because reading Result of a faulted task throws;
                // a failed or unfinished request leaves PrimaryUser untouched.
                if (ownersTask.Status == TaskStatus.RanToCompletion && ownersTask.Result != null)
                {
                    // OfType<User> skips owners of other directory object types, and owners
                    // without Mail are skipped too. The first owner with Mail whose account
                    // FindUser finds sets PrimaryUser to that account's ID; later owners are only
                    // logged.
                    foreach (User owner in ownersTask.Result.OfType<User>())
                    {
                        if (!string.IsNullOrEmpty(owner.Mail))
                        {
                            MqEventLog.LogInformation("Setting owner to:" + owner.DisplayName + " On device:" + assetSrc.DeviceId);
                            if (assetToImport.PrimaryUser == null)
                            {
                                UserAccount userToImport = FindUser(owner);
                                if (userToImport != null)
                                {
                                    assetToImport.PrimaryUser = userToImport.ID.ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                MqEventLog.LogError("Error on bringing Owner data" + e1);
            }
        }

        /// <summary>
        /// Follows the same request pattern as SetOwner, for registered users. Every user with Mail
        /// is added to RecentUsers, and the first one fills PrimaryUser only if SetOwner left it
        /// null. Here PrimaryUser gets the Mail text, while SetOwner stores an account ID, so its
        /// format depends on which path set it.
        /// </summary>
        private void SetUsers(Device assetSrc, AssetBase assetToImport)
        {
            try
            {
                Task<IDeviceRegisteredUsersCollectionWithReferencesPage> usersTask = _graphSvcClient.Devices[assetSrc.Id].RegisteredUsers.Request().GetAsync();
                _connector.WaitForTask(usersTask);
                if (usersTask.Status == TaskStatus.RanToCompletion && usersTask.Result != null)
                {
                    foreach (User user in usersTask.Result.OfType<User>())
                    {
                        if (!string.IsNullOrEmpty(user.Mail))
                        {
                            MqEventLog.LogInformation("Setting owner to:" + user.DisplayName + " On device:" + assetSrc.DeviceId);
                            if (assetToImport.PrimaryUser == null)
                            {
                                assetToImport.PrimaryUser = user.Mail;
                            }
                            assetToImport.RecentUsers.Add(user.Mail);
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                MqEventLog.LogError("Error on bringing Owner data" + e1);
            }
        }

        #region Overwrite
        /// <summary>
        /// Returns false only when either argument is null or when a direct assignment here throws.
        /// The helpers catch their own errors, so true means the steps ran, not that every field
        /// was filled.
        /// </summary>
        public override bool FillSpecificData(Device assetSrc, AssetBase targetObject)
        {
            bool ret = false;

            try
            {
                if (assetSrc != null && targetObject != null)
                {
                    MqEventLog.LogInformation("Converting: " + assetSrc.DeviceId);
                    // The Graph dump is built only for the DebugLow log entry below.
                    string actualValueString = AzureImporter.PrintGraphData(assetSrc);

                    _importRule.Logger.LogInformation("assetSrc data:" + actualValueString, MqEventLog.EventLogLevel.DebugLow);
                    // DeviceId feeds ExternalID, ComputerName and AssetTag alike, and GetCommonID
                    // returns the same value, so the source and target of one device share this
                    // key.
                    targetObject.ExternalID = assetSrc.DeviceId;
                    targetObject.AdditionalData.Add(Asset.DtsFields.ComputerName, assetSrc.DeviceId);
                    if (assetSrc.AdditionalData != null)
                    {
                        SetAdditionalData(assetSrc, targetObject);
                    }
                    if (assetSrc.ApproximateLastSignInDateTime != null)
                    {
                        // The nullable value is cast only after the null check, so the cast cannot
                        // throw.
                        var value = (DateTimeOffset)assetSrc.ApproximateLastSignInDateTime;
                        SetLastSign(value, targetObject);
                    }
                    targetObject.AdditionalData.Add(Asset.DtsFields.Bios_Firmware_Version, assetSrc.DeviceVersion);
                    targetObject.Name = assetSrc.DisplayName;
                    targetObject.AssetTag = assetSrc.DeviceId;
                    targetObject.AdditionalData.Add(Asset.DtsFields.Source_Timestamp, assetSrc.OnPremisesLastSyncDateTime);
                    targetObject.AdditionalData.Add(Asset.DtsFields.OSName, assetSrc.OperatingSystem);
                    targetObject.AdditionalData.Add(Asset.DtsFields.OSVersion, assetSrc.OperatingSystemVersion);
                    ParsePhysicalIds(targetObject, assetSrc.PhysicalIds);
                    // These properties only decide whether the extra requests are made: SetOwner
                    // and SetUsers fetch owners and users from Graph themselves. SetOwner must run
                    // first, because SetUsers writes PrimaryUser only while it is still null.
                    if (assetSrc.RegisteredOwners != null)
                    {
                        SetOwner(targetObject, assetSrc);
                    }
                    if (assetSrc.RegisteredUsers != null)
                    {
                        SetUsers(assetSrc, targetObject);
                    }
                    SetActiveTimes(assetSrc, targetObject);

                    ret = true;
                }
            }
            catch (Exception e1)
            {
                MqEventLog.LogError(e1);
            }

            return ret;
        }

        /// <summary>
        /// A null device throws NullReferenceException here, as nothing checks it.
        /// </summary>
        public override string GetCommonID(Device sourceEntity)
        {
            return sourceEntity.DeviceId;
            
        }

        /// <summary>
        /// Trace with pages A and B: the first call returns A's items and leaves B in param2; the
        /// second returns B's items and sets param2 to null; the third returns false. If fetching
        /// the next page does not complete, param2 also becomes null, so paging stops after the
        /// current page without an error. A null CurrentPage gives false even though param2 has
        /// moved on.
        /// </summary>
        public override bool GetPageToImport(Object param1, ref IGraphServiceDevicesCollectionPage param2, ref IList<Device> nextPageToImport)
        {
            bool result = false;

            try
            {
                if (param2 != null)
                {
                    // This page is imported now; the cursor moves on to the next page, or to null
                    // after the last one, which ends the paging.
                    nextPageToImport = param2.CurrentPage;
                    IGraphServiceDevicesCollectionPage nextPage = null;
                    if (param2.NextPageRequest != null)
                    {
                        var nextPageTask = param2.NextPageRequest.GetAsync();
                        _connector.WaitForTask(nextPageTask);
                        if (nextPageTask.Status == TaskStatus.RanToCompletion)
                        {
                            nextPage = nextPageTask.Result;
                        }
                    }
                    param2 = nextPage;

                    if (nextPageToImport != null)
                    {
                        _importRule.Logger.LogInformation("GetPageToImport, SN of next page: PENDING");
                        result = true;
                    }
                }
            }
            catch (Exception e1)
            {
                MqEventLog.LogError(e1);
            }

            return result;
        }

        /// <summary>
        /// Every converted device is accepted; nothing is checked.
        /// </summary>
        public override bool ValidateAdd(Device objectToAdd, ImportProcess<Device,AssetBase,IGraphServiceDevicesCollectionPage> importProcess)
        {
            return true;
        }
        #endregion
    }
}
