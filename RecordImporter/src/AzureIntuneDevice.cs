/*
 * Converts one Intune managed device, as read from Microsoft Graph, into an AssetBase by writing
 * its identity, hardware, OS, network, user, health and timing data into the target's fields,
 * Notes and AdditionalData. FillSpecificData drives the conversion and calls the private setters
 * in a fixed order. Three of them (configuration features, device health, then Graph notes) each
 * append a comma-prefixed block to the same Notes string, so their call order sets the order of
 * text in Notes. GetPageToImport and AfterPageImport share the page reference passed as param2:
 * the first exposes the page's CurrentPage list as the devices to import, and the second fetches
 * the next page through NextPageRequest and swaps it into param2. Many helpers catch and log their
 * own exceptions, so one failing section does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Azure.Identity;
using Microsoft.Graph;
using System.Runtime.ConstrainedExecution;
using MqHRITActionExec;
using MqCenCore;
using MqUtilsNET;
using System.Globalization;

namespace RecordImporter
{
    /// <summary>
    /// This class handles the conversion of one Intune Managed Device retrieved from Microsoft Graph API
    /// into one MQ AssetBase object that will be either added to the DB or used to updated existing asset.
    /// </summary>
    public partial class AzureIntuneDevice : AssetConverter<ManagedDevice, IDeviceManagementManagedDevicesCollectionPage>
    {
        /// <summary>
        /// This method fill in the target asset with the property of the source object.
        /// </summary>
        /// <param name="assetSrc"></param>
        /// <param name="targetObject"></param>
        /// <returns></returns>
        public override bool FillSpecificData(ManagedDevice assetSrc, AssetBase targetObject)
        {
            // Stays false unless every step below finishes; an exception anywhere leaves it false,
            // though fields already written to targetObject are kept.
            bool result = false;

            try
            {
                // With either argument null, nothing is written and false is returned.
                if (assetSrc != null && targetObject != null)
                {
                    MqEventLog.LogInformation("Converting: " + assetSrc.Id, MqEventLog.EventLogLevel.LogAlways);

                    // The whole Graph object is rendered and logged before any mapping, so the raw
                    // input of a failed conversion can be found in the log.
                    string assetData = AzureImporter.PrintGraphData(assetSrc);

                    MqEventLog.LogInformation("Intune data: " + assetData, MqEventLog.EventLogLevel.LogAlways);

                    // Only entries of the untyped AdditionalData dictionary are handled here; the
                    // typed Graph properties are mapped further down.
                    if (assetSrc.AdditionalData != null)
                    {   // here, only ExtensionAttributes are found in regular MqCenCore.DConnect.AssetField columns :
                        SetAdditionalData(assetSrc, targetObject);
                    }

                    // The Azure AD device ID, not the serial number, becomes ExternalID; the
                    // serial is what GetCommonID returns.
                    SetExternalID(assetSrc, targetObject);                      //: required for source_id in AssetProject

                    // Must run before ParseDeviceHealth and SetNotes: each of the three appends to
                    // Notes, and this call puts the enabled-feature block first.
                    ParseConfigurationManagerClientEnabledFeatures(targetObject, assetSrc);

                    // Reads the model, device name and category from assetSrc, and consults the
                    // database session through AssetMaintenance.
                    SetAssetType(targetObject, assetSrc);

                    ParseDeviceHealth(targetObject, assetSrc);


                    // The device name feeds both the ComputerName field here and the asset Name
                    // set further down.
                    targetObject.AdditionalData.Add(Asset.DtsFields.ComputerName, assetSrc.DeviceName);

                    SetLastNetworkData(assetSrc, targetObject);


                    targetObject.AdditionalData.Add(Asset.DtsFields.Manufacturer, assetSrc.Manufacturer);
                    targetObject.AdditionalData.Add(Asset.DtsFields.Model, assetSrc.Model);
                    // Exact, case-sensitive comparison: only a model equal to "Virtual Machine"
                    // flags the asset as virtual; otherwise Is_Virtual is not added at all.
                    if (assetSrc.Model == "Virtual Machine")
                    {
                        targetObject.AdditionalData.Add(Asset.DtsFields.Is_Virtual, true);
                    }



                    SetNotes(assetSrc, targetObject);

                    targetObject.AdditionalData.Add(Asset.DtsFields.OSName, assetSrc.OperatingSystem);
                    // The same OS version string is stored twice, under OSVersion and under
                    // System_Version.
                    targetObject.AdditionalData.Add(Asset.DtsFields.OSVersion, assetSrc.OsVersion);
                    targetObject.AdditionalData.Add(Asset.DtsFields.System_Version, assetSrc.OsVersion);

                    // Memory is added only when Graph reports a value; for example, 17179869184
                    // bytes becomes 16.0 GB.
                    if (assetSrc.PhysicalMemoryInBytes != null)
                    {
                        var memoryInGB = ConvertToGB((long)assetSrc.PhysicalMemoryInBytes); /* GB RAM */
                        targetObject.AdditionalData.Add(Asset.DtsFields.Memory, memoryInGB);
                    }


                    targetObject.AdditionalData.Add(Asset.DtsFields.SerialNumber, assetSrc.SerialNumber);


                    // SetPrimaryUser records the enrolled user's email and, if one is found, a
                    // matching local account ID; SetUsers then lists the mail of each user
                    // attached to the device.
                    SetPrimaryUser(assetSrc, targetObject);
                    SetUsers(assetSrc, targetObject);

                    targetObject.Name = assetSrc.DeviceName;

                    // Runs last and has no local try: a missing LastSyncDateTime or
                    // EnrolledDateTime throws here, lands in the catch below and makes the method
                    // return false after every other field has been set.
                    SetActiveTimes(assetSrc, targetObject);



                    result = true;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown; the caller only sees the false result.
                MqEventLog.LogError(ex);
            }

            return result;
        }

        /// <summary>
        /// Gets the common ID of the device
        /// </summary>
        /// <param name="sourceEntity"></param>
        /// <returns></returns>
        public override string GetCommonID(ManagedDevice sourceEntity)
        {
            // The serial number serves as the key for matching across sources, separate from the
            // Azure AD ID stored as ExternalID.
            return sourceEntity.SerialNumber;
        }

        /// <summary>
        /// This method helps us to retrieve the next page 
        /// </summary>
        /// <param name="param1"></param>
        /// <param name="param2">The current page,will receives the nextpage </param>
        /// <param name="nextPageToImport">destination list of devices to import.</param>
        /// <returns>Return false when no more page to retrieve.</returns>
        public override bool GetPageToImport(object param1, ref IDeviceManagementManagedDevicesCollectionPage param2, ref IList<ManagedDevice> nextPageToImport)
        {
            // Stays false when there is no page or its CurrentPage is null, which tells the caller
            // there are no devices to import.
            bool succeed = false;

            try
            {
                if (param2 != null)
                {
                    DeviceManagementManagedDevicesCollectionPage page = (DeviceManagementManagedDevicesCollectionPage)param2;

                    // nextPageToImport now refers to whatever the current page's CurrentPage
                    // returns.
                    nextPageToImport = page.CurrentPage;

                    if (nextPageToImport != null)
                    {
                        // Logs the serial of the last device on the page as a progress marker
                        // across pages.
                        _importRule.Logger.LogInformation("GetPageToImport, SN of next page:" + page.CurrentPage[page.CurrentPage.Count - 1].SerialNumber, MqEventLog.EventLogLevel.LogAlways);

                        succeed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return succeed;
        }


        /// <summary>
        /// This method queries for another page to import, if another page then it will be imported
        /// after this method returns. 
        /// Pages of imported items can be lost with rules such as Cen6.UniqueID, where matching item was added
        /// in a prior page already.
        /// </summary>
        /// <param name="param1"></param>
        /// <param name="param2">The current page, will receives the next page if any</param>
        /// <returns>Return true when there are more pages to retrieve</returns>
        public override bool AfterPageImport(object param1, ref IDeviceManagementManagedDevicesCollectionPage param2)
        {
            // True only when a next page was fetched; that is the signal to keep paging.
            bool result = false;

            try
            {
                string message = "";
                DeviceManagementManagedDevicesCollectionPage currentPage = (DeviceManagementManagedDevicesCollectionPage)param1;
                IDeviceManagementManagedDevicesCollectionPage nextPage = null;

                // A null NextPageRequest means Graph reported no further page.
                if (param2.NextPageRequest != null)
                {
                    // No cancellation token is supplied; the request task is handed to
                    // _connector.WaitForTask before its status is read.
                    Task<IDeviceManagementManagedDevicesCollectionPage> taskRequest = param2.NextPageRequest.GetAsync(CancellationToken.None);

                    _connector.WaitForTask(taskRequest);

                    // Only a completed task advances param2; a faulted, cancelled or unfinished
                    // task leaves param2 on the old page and returns false, which ends the paging.
                    if (taskRequest.Status == TaskStatus.RanToCompletion)
                    {
                        message += "This is not the last page. There is one or more pages of devices to retrieve from Intune.";
                        nextPage = taskRequest.Result;
                        // Replaces the caller's page reference, so the next GetPageToImport call
                        // reads the new page.
                        param2 = nextPage;

                        result = true;
                    }
                }
                else
                {
                    nextPage = null;
                    message += ". This was the last page. There are no more pages to retrieve from Intune.";
                }

                _importRule.Logger.LogInformation(message, MqEventLog.EventLogLevel.LogAlways);

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return result;
        }


        /// <summary>
        /// This method allow us to get the software and version of each software present on the asset.
        /// When asset is imported with the API, software_used table is updated alike for any other asset import
        /// though the DB audit trigger, therefore this method does nothing and return always false
        /// </summary>
        /// <param name="managedDevice"></param>
        /// <returns></returns>
        public bool SetSoftware(ManagedDevice managedDevice)
        {
            // Always returns false; no software data is taken from the device here.
            return false;
        }

        /// <summary>
        /// Should we filter some managed device that has an invalid values ?
        /// </summary>
        /// <param name="objectToAdd">current asset to validate</param>
        /// <param name="importProcess">Reference to the import process for log purpose</param>
        /// <returns></returns>
        public  override bool ValidateAdd(ManagedDevice objectToAdd, ImportProcess<ManagedDevice, AssetBase, IDeviceManagementManagedDevicesCollectionPage> importProcess)
        {
            // Every device is accepted; no field is checked.
            bool isValid = true;

            return isValid;
        }

        private double ConvertToGB(long spaceInbyte)
        {
            double spaceInbyteConverted = 0;
            try
            {
                // Divides by 1024³ = 1073741824 in double arithmetic, so 8589934592 bytes gives
                // 8.0 and 1610612736 gives 1.5, with no rounding.
                spaceInbyteConverted = spaceInbyte/*in Bytes*/ / (1024D * 1024D * 1024D);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.LogAlways);
            }

            return spaceInbyteConverted;
        }

        private void ParseConfigurationManagerClientEnabledFeatures(AssetBase assetToImport, ManagedDevice assetSrc)

        {
            try
            {
                // Each of the six feature flags is appended only when Graph returned a value for
                // it.
                var enabledFeatures = assetSrc.ConfigurationManagerClientEnabledFeatures;
                var sb = new StringBuilder();
                if (enabledFeatures != null)
                {
                    if (enabledFeatures.Inventory != null)
                    {
                        // Each entry starts on a new line and ends with a comma, and the flag
                        // prints as True or False, e.g. "\nIntune inventory is active:True,".
                        sb.Append("\nIntune inventory is active:" + enabledFeatures.Inventory);
                        sb.Append(",");
                    }
                    if (enabledFeatures.ModernApps != null)
                    {
                        sb.Append("\nIntune modern application is active:" + enabledFeatures.ModernApps);
                        sb.Append(",");
                    }
                    if (enabledFeatures.ResourceAccess != null)
                    {
                        sb.Append("\nIntune resource access  is active:" + enabledFeatures.ResourceAccess);
                        sb.Append(",");
                    }
                    if (enabledFeatures.DeviceConfiguration != null)
                    {
                        sb.Append("\nIntune device configuration is active:" + enabledFeatures.DeviceConfiguration);
                        sb.Append(",");
                    }
                    if (enabledFeatures.CompliancePolicy != null)
                    {
                        sb.Append("\nIntune compliance policy is active:" + enabledFeatures.CompliancePolicy);
                        sb.Append(",");
                    }
                    if (enabledFeatures.WindowsUpdateForBusiness != null)
                    {
                        sb.Append("\nIntune Windows Update for Business is active:" + enabledFeatures.WindowsUpdateForBusiness);
                        sb.Append(",");
                    }
                    // Runs whenever the settings object is non-null, even when all flags are null,
                    // and then adds a lone comma; when Notes starts as null, the result begins
                    // with ",".
                    assetToImport.Notes = assetToImport.Notes + "," + sb.ToString();

                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.LogAlways);
            }
        }


        /// <summary>
        /// adds string  value if existing ,not a null value for Comptatibility
        /// </summary>
        /// <param name="assetToImport"></param>
        /// <param name="assetSrc"></param>
        private void ParseDeviceHealth(AssetBase assetToImport, ManagedDevice assetSrc)
        {

            // Read outside the try, which is only sound because FillSpecificData has already
            // checked assetSrc for null.
            DeviceHealthAttestationState deviceHealthAttestationState = assetSrc.DeviceHealthAttestationState;

            var sb = new StringBuilder();
            try
            {
                if (deviceHealthAttestationState != null)
                {
                    // All eight values are appended even when some are null; a null value
                    // concatenates as an empty string after its label.
                    sb.Append("Intune Health last Update Time:" + deviceHealthAttestationState.LastUpdateDateTime + ",");
                    sb.Append("Intune Health Status:" + deviceHealthAttestationState.DeviceHealthAttestationStatus + ",");
                    sb.Append("Intune Health Content version:" + deviceHealthAttestationState.ContentVersion + ",");
                    sb.Append("Intune Health issue date:" + deviceHealthAttestationState.IssuedDateTime + ",");
                    sb.Append("Intune Health Error:" + deviceHealthAttestationState.HealthStatusMismatchInfo + ",");
                    sb.Append("Intune Health detected a safe Mode boot:" + deviceHealthAttestationState.SafeMode + ",");
                    sb.Append("Intune Health BootDebugging:" + deviceHealthAttestationState.BootDebugging + ",");
                    sb.Append("Intune Health OP Kernel Debug:" + deviceHealthAttestationState.OperatingSystemKernelDebugging + ",");
                    // Appended after the configuration-feature block and before the Graph notes,
                    // separated by a comma.
                    assetToImport.Notes = assetToImport.Notes + "," + sb.ToString();
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.LogAlways);
            }

        }


        /// <summary>
        /// Sets the time when the device was last known to be in use
        /// Dts Fields for Last_User,Last_Discovered,Active_Times and a couple of other times are also implicitly set 
        /// within ImportProcessoverride when importing assets .
        /// </summary>
        /// <param name="assetSrc"></param>
        /// <param name="assetToImport"></param>
        private void SetActiveTimes(ManagedDevice assetSrc, AssetBase assetToImport)
        {
            // .Value throws InvalidOperationException when the sync time is missing;
            // DateTimeOffset.DateTime drops the offset and keeps the clock time, and that one
            // value fills both active-time fields.
            DateTime dt = assetSrc.LastSyncDateTime.Value.DateTime;
            assetToImport.AdditionalData.Add(Asset.DtsFields.ActiveTimes, dt);
            assetToImport.AdditionalData.Add(Asset.DtsFields.LastActiveTime, dt);
            // Source_Enrollment_Time can also be added earlier from the "createdDateTime" key in
            // SetAdditionalData.
            assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Enrollment_Time, assetSrc.EnrolledDateTime.Value.DateTime);

        }

        /// <summary>
        /// this method only sets Extension Attributes. 
        /// Mainly usefull for the hub  strings Manufacturer and Model 3 and 4
        /// </summary>
        /// <param name="assetSrc"></param>
        /// <param name="assetToImport"></param>
        private void SetAdditionalData(ManagedDevice assetSrc, AssetBase assetToImport)
        {
            try
            {
                // Keys are matched exactly and case-sensitively; unknown keys and entries with
                // null values are skipped.
                foreach (var data in assetSrc.AdditionalData)
                {
                    string kv_key = data.Key;
                    if (data.Value != null)
                    {
                        var kv_value = data.Value.ToString();
                        switch (kv_key)
                        {
                            // Parsed with the current culture, so the text must follow that
                            // culture's date format; a failed parse throws, and the outer catch
                            // then ends the loop, dropping any remaining keys.
                            case "createdDateTime": // when was it first enrolled, but this can be a fallback for registrationDateTime
                                assetToImport.AdditionalData.Add(Asset.DtsFields.Source_Enrollment_Time, DateTime.Parse(kv_value, CultureInfo.CurrentCulture));
                                break;
                            case "DomainName":
                                // continue moves on to the next entry without adding an empty
                                // value.
                                if (string.IsNullOrEmpty(kv_value)) continue;
                                assetToImport.AdditionalData.Add(Asset.DtsFields.Domain_Name, kv_value);
                                break;
                            case "managementType":
                                if (string.IsNullOrEmpty(kv_value)) continue;
                                assetToImport.AdditionalData.Add(Asset.DtsFields.Managed, kv_value);
                                break;
                            case "manufacturer":
                                if (string.IsNullOrEmpty(kv_value)) continue;
                                assetToImport.AdditionalData.Add(Asset.DtsFields.Manufacturer, kv_value);
                                break;
                            case "model":
                                if (string.IsNullOrEmpty(kv_value)) continue;
                                assetToImport.AdditionalData.Add(Asset.DtsFields.Model, kv_value);
                                break;
                            // Although the key names a registration time, the parsed value goes to
                            // Last_Imported_Date.
                            case "registrationDateTime":  /* last_synch_date, when was it last synched*/
                                if (string.IsNullOrEmpty(kv_value)) continue;
                                assetToImport.AdditionalData.Add(Asset.DtsFields.Last_Imported_Date, DateTime.Parse(kv_value, CultureInfo.CurrentCulture));
                                break;
                            case "extensionAttributes":
                                if (!string.IsNullOrEmpty(kv_value))
                                {
                                    // Passes the whole key/value pair, not its string form, to
                                    // AzureImporter.ParseExtensionAttributes.
                                    AzureImporter.ParseExtensionAttributes(assetToImport, data);
                                }
                                break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at LogError level, whereas the other helpers use LogAlways.
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.LogError);
            }
        }


        /// <param name="value">
        /// Device Category name
        /// Must be English based
        /// </param>
        /// <param name="assetToImport"></param>
        private void SetAssetClass(string value, AssetBase assetToImport)
        {
            // Only fills a type that is still unset (0), so a type chosen earlier is kept.
            if (assetToImport.AssetType == 0)
            {
                // Default code when the category matches none of the cases, a null or empty name
                // included; matching is exact and case-sensitive, so "iPhone" does not match
                // "Iphone".
                int ct = 1;

                switch (value)
                {
                    case "Android":
                        ct = 68;
                        break;

                    case "Chromebook":
                        ct = 7180;
                        break;

                    case "Camera":
                        ct = 1047;
                        break;

                    case "Desktop":
                        ct = 1;
                        break;

                    case "Iphone":
                        ct = 1027;
                        break;

                    case "Ipad":
                        ct = 42;
                        break;

                    case "Laptop":
                        ct = 18;
                        break;

                    case "Printer":
                        ct = 424;
                        break;

                    case "Scanner":
                        ct = 1054;
                        break;
                }

                assetToImport.AssetType = ct;
            }
        }

        /// <summary>
        ///  this method does not really set the DtsField Asset_Type yet, but the Category must be set
        /// </summary>
        /// <param name="assetToImport"></param>
        /// <param name="assetSrc"></param>
        private void SetAssetType(AssetBase assetToImport, ManagedDevice assetSrc)
        {
            // Type lookups below go through AssetMaintenance, bound to the current session.
            AssetMaintenance assetMaintenance = new AssetMaintenance(_session);

            if (assetSrc != null)
            {
                // First choice: when GetAssetypeFromDt returns true for the model, no further
                // lookup runs.
                if (assetMaintenance.GetAssetypeFromDt(assetSrc.Model, assetToImport))
                {
                    return;
                }

                // Fallback order is model, then device name, then category name; the first
                // non-empty one goes to GetAssetType and its result overwrites AssetType.
                if (!String.IsNullOrEmpty(assetSrc.Model))
                {
                    assetToImport.AssetType = assetMaintenance.GetAssetType(assetSrc.Model);
                    return;

                }

                if (!String.IsNullOrEmpty(assetSrc.DeviceName))
                {
                    assetToImport.AssetType = assetMaintenance.GetAssetType(assetSrc.DeviceName);
                    return;
                }

                if (!String.IsNullOrEmpty(assetSrc.DeviceCategoryDisplayName))
                {
                    assetToImport.AssetType = assetMaintenance.GetAssetType(assetSrc.DeviceCategoryDisplayName);
                    return;
                }
            }

            // Reached only when the model, device name and category are all null or empty, so
            // SetAssetClass receives that empty category and, if AssetType is still 0, sets it to
            // 1.
            SetAssetClass(assetSrc.DeviceCategoryDisplayName, assetToImport);
        }

        private void SetExternalID(ManagedDevice assetSrc, AssetBase assetToImport)
        {
            assetToImport.ExternalID = assetSrc.AzureADDeviceId;
        }

        private void SetLastNetworkData(ManagedDevice assetSrc, AssetBase assetToImport)
        {
            // The Ethernet MAC fills both Network_Card and MAC_Address, and the Wi-Fi MAC goes to
            // WAN_Address; values are added as Graph returns them, nulls included.
            assetToImport.AdditionalData.Add(Asset.DtsFields.Network_Card, assetSrc.EthernetMacAddress);

            assetToImport.AdditionalData.Add(Asset.DtsFields.MAC_Address, assetSrc.EthernetMacAddress);

            assetToImport.AdditionalData.Add(Asset.DtsFields.IMEI_MEID, assetSrc.Imei);

            assetToImport.AdditionalData.Add(Asset.DtsFields.WAN_Address, assetSrc.WiFiMacAddress);
        }

        /// <summary>
        ///  Not any hard info from asset source
        /// </summary>
        /// <param name="assetToImport"></param>
        private void SetlocationAsync(AssetBase assetToImport, ManagedDevice assetSrc)
        {
            // Always throws NotSupportedException; no location data is read from the device.
            throw new NotSupportedException();
        }

        void SetNotes(ManagedDevice assetSrc, AssetBase assetToImport)

        {
            try
            {
                // Graph notes are the last block appended to Notes, after the feature and health
                // text, with a comma separator.
                if (assetSrc.Notes != null)
                {
                    assetToImport.Notes = assetToImport.Notes + "," + assetSrc.Notes;
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.LogAlways);
            }
        }

        private void SetPrimaryUser(ManagedDevice assetSrc, AssetBase assetToImport)
        {

            try

            {

                // PrimaryUser gets the device's email address, set only when a user ID is present.
                if (assetSrc.UserId != null)
                {
                    assetToImport.PrimaryUser = assetSrc.EmailAddress;
                }
                if (assetSrc.UserId != null)
                {
                    // Looks up the local user account by the Graph user ID; Allocated_To_Person is
                    // added only when one is found.
                    UserAccount ua = _session.UserAccounts.FirstWithAnyKey(assetSrc.UserId);

                    if (ua != null)
                    {
                        assetToImport.AdditionalData.Add(Asset.DtsFields.Allocated_To_Person, ua.ID);
                    }

                }
                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.LogAlways);
            }
        }

        void SetUsers(ManagedDevice assetSrc, AssetBase assetToImport)
        {
            try
            {
                if (assetSrc.Users != null)
                {
                    // Adds each attached user's Mail value to RecentUsers, in the order Graph
                    // lists them.
                    foreach (Microsoft.Graph.User user in assetSrc.Users)
                    {
                        assetToImport.RecentUsers.Add(user.Mail);
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.LogAlways);
            }
        }




    }
}
