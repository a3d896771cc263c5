/*
 * Converts Google Admin Directory ChromeOS device records into asset imports and decides which
 * devices to import. ValidateAdd filters each device in order: device ID, organizational unit,
 * resume point, change date, and finally a stored query. FillSpecificData then copies device
 * properties into the asset's AdditionalData, handing custom fields, model and manufacturer,
 * network data, recent users and time ranges to private helpers. Several helpers also add new
 * choices to the asset project's Manufacturer, Model and Organizational Unit choice tables as they
 * go. Paging state lives in the ChromeOsDevices reference passed between GetPageToImport, which
 * hands out the current page's devices, and AfterPageImport, which replaces it with the next page
 * fetched by token.
 */
using ADODB;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// Google asset converter.
    /// </summary>
    public partial class GoogleAssetConverter : AssetConverter<ChromeOsDevice, ChromeOsDevices>
    {
        /// <summary>
        /// Returns the location text to store, or an empty string when custom fields are not
        /// imported for this device. A value that matches a known location by any key is replaced
        /// by that location's ID as text, and an unmatched value is kept as written. Special
        /// characters are stripped in both cases, after the lookup, so the lookup sees the raw
        /// text.
        /// </summary>
        private string GetAnnotatedLocation(ChromeOsDevice device, object sourceValue)
        {
            string strLocation = "";

            if (ShouldImportCustomFields(device))
            {
                strLocation = MqCenUtils.IfNull(sourceValue);
                MqEventLog.LogInformation($"Find Match for AnnotatedLocation: {strLocation}", MqEventLog.EventLogLevel.Low);
                if (!string.IsNullOrEmpty(strLocation))
                {
                    VNLocation loc = _session.Locations.FirstWithAnyKey(strLocation);
                    // On a null result the raw text stays in strLocation and is what gets stored.
                    if (loc != null)
                    {
                        strLocation = loc.ID.ToString();
                    }
                }
                strLocation = Converter.RemoveSpecialCharacters(strLocation);
            }
            else
            {
                strLocation = "";
            }

            return strLocation;
        }

        /// <summary>
        /// Adds Allocated_To_Person only when custom fields are imported for the device and
        /// OnlyImportTheseFields does not exclude the field. A null list allows every field. The
        /// annotated user text is resolved to a user account by any key, and nothing is added when
        /// no account matches.
        /// </summary>
        private void SetAnnotatedUser(ChromeOsDevice assetSrc, AssetBase assetToImport)
        {            
            if (ShouldImportCustomFields(assetSrc))
            {
                if (Parameters.OnlyImportTheseFields == null || Parameters.OnlyImportTheseFields.Contains(CoreGlobals.DtsFields.Allocated_To_Person.ID))
                {
                    UserAccount user = _session.UserAccounts.FirstWithAnyKey(assetSrc.AnnotatedUser);
                    if (user != null)
                    {
                        assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Allocated_To_Person, user.ID);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same two gates as SetAnnotatedUser but copies AnnotatedAssetId as it is, with
        /// no lookup, so an empty or null ID is still added.
        /// </summary>
        private void SetAnnotatedAssetID(ChromeOsDevice assetSrc, AssetBase assetToImport)
        {
            if (ShouldImportCustomFields(assetSrc))
            {
                if (Parameters.OnlyImportTheseFields == null || Parameters.OnlyImportTheseFields.Contains(CoreGlobals.DtsFields.AssetTag.ID))
                {
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.AssetTag, assetSrc.AnnotatedAssetId);
                }
            }
        }

        /// <summary>
        /// Copies the device notes under the same two gates, with no check for null or empty text
        /// before the value is added.
        /// </summary>
        private void SetNotes(ChromeOsDevice assetSrc, AssetBase assetToImport)
        {
            if (ShouldImportCustomFields(assetSrc))
            {
                if (Parameters.OnlyImportTheseFields == null || Parameters.OnlyImportTheseFields.Contains(CoreGlobals.DtsFields.Notes.ID))
                {
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Notes, assetSrc.Notes);
                }
            }
        }

        /// <summary>
        /// Adds IP_Address and WAN_Address from each non-null LastKnownNetwork entry, in list
        /// order, with IfNull applied to each address. An exception from any entry is logged and
        /// ends the loop, and the values already added stay in AdditionalData.
        /// </summary>
        private void SetLastNetworkData(ChromeOsDevice assetSrc, AssetBase assetToImport)
        {
            try
            {
                if (assetSrc.LastKnownNetwork != null)
                {
                    foreach (ChromeOsDevice.LastKnownNetworkData networkData in assetSrc.LastKnownNetwork)
                    {
                        if (networkData != null)
                        {
                            assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.IP_Address, MqCenUtils.IfNull(networkData.IpAddress));

                            assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.WAN_Address, MqCenUtils.IfNull(networkData.WanIpAddress));
                        }
                    }
                }
            }
            catch (Exception eX)
            {
                MqEventLog.LogError(eX);
            }
        }


        /// <summary>
        /// Builds a newline-separated list of the emails in the first ten RecentUsers entries.
        /// sourceValue must be an IList of RecentUsersData: any other type throws on the cast,
        /// which is logged and yields an empty string. Null input also yields an empty string.
        /// </summary>
        private string GetRecentUsers(object sourceValue) 
        {
            StringBuilder strRecentUsers = new StringBuilder();
            try
            {
                if (sourceValue != null)
                {
                    IList<ChromeOsDevice.RecentUsersData> users = (IList<ChromeOsDevice.RecentUsersData>)sourceValue;
                    int iCounter = 0;
                    foreach (var user in users)
                    {
                        if (user != null)
                        {
                            strRecentUsers.AppendLine(MqCenUtils.IfNull(user.Email));
                        }
                        // The counter also counts null entries, so if three of the first ten slots
                        // are null, at most seven emails are written.
                        if (++iCounter >= 10) break;//only 10 first users
                    }
                }
                MqEventLog.LogInformation($"Returning: {strRecentUsers}", MqEventLog.EventLogLevel.Low);
            }
            catch (Exception eX)
            {
                MqEventLog.LogError(eX);
            }
            return strRecentUsers.ToString();

        }

        /// <summary>
        /// Returns the given status text unchanged.
        /// </summary>
        private string ConvertStatus(string chromeStatus)
        {
            string strStatus = chromeStatus;

            return strStatus;
        }

        /// <summary>
        /// Depacated, do not use.
        /// </summary>
        private string ProcessModel_Old(string model, Recordset targetConvertedValues)
        {
            // The manufacturer is taken as the first space-separated word of the trimmed model. It
            // is written into the recordset only when the model is non-empty and the recordset has
            // a Manufacturer field.
            string strModel = model.Trim();
            string strManufacturer = "";
            try
            {
                if (!string.IsNullOrEmpty(strModel)
                    && MqCenUtils.FieldExistsInRec(targetConvertedValues, CoreGlobals.DtsFields.Manufacturer.Name))
                {
                    strManufacturer = strModel.Split(' ')[0];
                    targetConvertedValues.Fields[CoreGlobals.DtsFields.Manufacturer.Name].Value = strManufacturer;
                }

                ChoiceValue newChoice = new ChoiceValue();
                int iManufacturerId = 0;
                CyneZo.Field fld = _assetsProject.Fields.GetField(CoreGlobals.DtsFields.Manufacturer);
                if (fld  != null)
                {
                    ChoiceTable table = fld.ChoiceValues;
                    table.AddChoiceToDB(strManufacturer);
                    iManufacturerId = table.GetID(strManufacturer);
                }
                fld = _assetsProject.Fields.GetField(CoreGlobals.DtsFields.Model);
                if (fld != null)
                { 
                    ChoiceTable table2 = fld.ChoiceValues;
                    newChoice.ID = ChoiceTable.Take_Next_ID;
                    // The untrimmed model text becomes the choice name, while the trimmed text is
                    // what the method returns.
                    newChoice.Name = model;
                    newChoice.DependentValue = iManufacturerId;
                    table2.AddChoiceToDB(newChoice);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return strModel;
        }

        /// <summary>
        /// Splits the trimmed model into a manufacturer, its first word, and adds Model,
        /// Manufacturer and Manufacturer_Discovery. For example, "X1 Book 14" gives the
        /// manufacturer "X1". A model of only spaces passes the first check, trims to "", and
        /// splits to one empty token, so only an empty Model is added. The manufacturer goes into
        /// its choice table first because its ID is needed as the DependentValue that links the new
        /// model choice to it.
        /// </summary>
        private void SetModelAndManufacturer(ChromeOsDevice assetSrc, AssetBase assetToImport)
        {
            try
            {
                if (!string.IsNullOrEmpty(assetSrc.Model))
                {
                    string strModel = assetSrc.Model.Trim();
                    string strManufacturer = strModel.Split(' ')[0];
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Model, strModel);
                    if (!string.IsNullOrEmpty(strManufacturer))
                    {
                        assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Manufacturer, strManufacturer);
                        assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Manufacturer_Discovery, strManufacturer);

                        ChoiceValue newChoice = new ChoiceValue();
                        int iManufacturerId = 0;
                        CyneZo.Field fld = _assetsProject.Fields.GetField(CoreGlobals.DtsFields.Manufacturer);
                        if (fld != null)
                        { 
                            ChoiceTable table = fld.ChoiceValues;
                            table.AddChoiceToDB(strManufacturer);
                            // The ID is read only after the choice is added, so a manufacturer
                            // seen for the first time can still be looked up.
                            iManufacturerId = table.GetID(strManufacturer);

                            fld = _assetsProject.Fields.GetField(CoreGlobals.DtsFields.Model);
                            if (fld != null)
                            { 
                                ChoiceTable table2 = fld.ChoiceValues;
                                // The model choice is created with ID Take_Next_ID and is added only when
                                // both the Manufacturer and the Model fields exist.
                                newChoice.ID = ChoiceTable.Take_Next_ID;
                                newChoice.Name = strModel;
                                newChoice.DependentValue = iManufacturerId;
                                table2.AddChoiceToDB(newChoice);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return;
        }

        /// <summary>
        /// Trims the org unit path and adds it to the Organizational_Unit choice table when the
        /// asset project has that field. It returns the trimmed path. A failure in the choice table
        /// is logged, and the path is still returned.
        /// </summary>
        private string ProcessOU(string ou)
        {
            string strOU = ou.Trim();
            try
            {
                CyneZo.Field fld = _assetsProject.Fields.GetField(CoreGlobals.DtsFields.Organizational_Unit);
                if (fld != null)
                    fld.ChoiceValues.AddChoiceToDB(strOU);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return strOU;
        }

        /// <summary>
        /// Validate device sync.
        /// </summary>
        public override bool ValidateAdd(ChromeOsDevice objectToAdd, ImportProcess<ChromeOsDevice, AssetBase, ChromeOsDevices> importProcess)
        {
            // bAdd starts false, so a null device or any exception rejects the device. The checks
            // below run in order, and each later check runs only while bAdd is still true. log
            // holds the reason given by the last step that failed.
            bool bAdd = false;
            try
            {
                if (objectToAdd != null)
                {
                    ChromeOsDevice deviceSrc = objectToAdd;                    

                    // The wrapper is built for every non-null device, even one without an ID, but
                    // only its OU check is used here.
                    GoogleDevice newDevice = new GoogleDevice(deviceSrc, _importRule, _session);
                    string log = "";
                    if (string.IsNullOrEmpty(deviceSrc.DeviceId))
                    {
                        bAdd = false;
                        log = " no device id ";
                    }
                    else
                    { 
                        bAdd = newDevice.IsInValidOU();
                        if (!bAdd) log = " not in a valid OU ";
                    }

                    // Resume check: when a previous run recorded the last imported serial, devices
                    // whose serial sorts at or before it are skipped. With "C200" recorded, "C199"
                    // gives CompareTo below zero and is skipped, while "C201" passes. A null
                    // SerialNumber throws here, and the device is rejected through the catch.
                    if (bAdd && !string.IsNullOrEmpty(importProcess.ImportContinuation.LastImportedItemInDB))
                    {
                        int iCompare = deviceSrc.SerialNumber.CompareTo(importProcess.ImportContinuation.LastImportedItemInDB);
                        if (iCompare <= 0)
                        {
                            bAdd = false;
                            log = " skipping until past the last imported item ";
                        }
                        else
                        {
                            bAdd = true;
                        }
                    }
                    

                    if (bAdd)
                    {
                        // HasChangedInGoogleSince can write its own reasons into log through ref.
                        // On a false result, the single message on the next line replaces them.
                        bAdd = HasChangedInGoogleSince(_importOnlyChangedSince, deviceSrc, ref log);
                        if (!bAdd) log = $" has not changed after the last import on {_importOnlyChangedSince}";
                    }

                    if (bAdd)
                    {
                        bAdd = ShouldBeSynchronized(deviceSrc);
                        if (!bAdd) log = " should not be synchronized based on the System Query SyncFromGoogle ";
                    }

                    // Full details, including the device serialized as JSON, are logged only when
                    // MaxToProcess is nonzero and below MAX_RESULTS_PER_QUERY_PAGE. Otherwise only
                    // the hint text is appended.
                    string strDetails = " (Details: Make Max Items To Process <100 to see more details)";
                    if (_importRule.MaxToProcess < MAX_RESULTS_PER_QUERY_PAGE 
                        && _importRule.MaxToProcess != 0)
                        strDetails = $"\nDetails: {log}.\nData from Google:{VNString.JSON_Serialize(deviceSrc)}";

                    // This line is written for every non-null device that reaches this point,
                    // whether it is accepted or not.
                    _importRule.Logger.LogInformation($"\n\nThe device: {deviceSrc.SerialNumber} will {(bAdd ? " " : "NOT")} be imported/synchronized with VIZOR.{strDetails}", MqEventLog.EventLogLevel.Low);    
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return bAdd;
        }

        /// <summary>
        /// Decides whether a device counts as changed since timestamp by trying four tests in turn:
        /// last sync at or after timestamp, last ActiveTimeRanges entry at or after timestamp, a
        /// status of DEPROVISIONED, DELINQUENT or DISABLED, and finally no asset record with this
        /// serial. A later test runs only while the result is still false, so the first one that
        /// passes decides. The sync test overwrites log, and later messages are appended to it.
        /// </summary>
        private bool HasChangedInGoogleSince(DateTime timestamp, ChromeOsDevice device, ref string log)
        {
            bool bHasChanged = false;

            if (device.LastSync != null)
            {
                DateTime? lastSync = device.LastSync.Value;
                if (lastSync >= timestamp)
                {
                    bHasChanged = true;
                    log = $"The device: {device.SerialNumber} has a last sync {lastSync} so continuing to check if it should be imported into VIZOR.";
                }
                else
                {
                    bHasChanged = false;
                }
            }

            // lastActiveTime starts at DateTime.MinValue, so a missing or null last range compares
            // as earlier than any timestamp above MinValue, and the log messages show MinValue.
            DateTime? lastActiveTime = DateTime.MinValue;
            if (bHasChanged == false)
            {
                if (device.ActiveTimeRanges != null)
                {
                    var ranges = device.ActiveTimeRanges;
                    // Only the last element is checked, and it is treated as the device's latest
                    // activity.
                    ChromeOsDevice.ActiveTimeRangesData found = ranges[ranges.Count - 1];
                    if (found != null) lastActiveTime = MqCenUtils.IfNullDate(found.Date);
                    if (lastActiveTime >= timestamp)
                    {
                        bHasChanged = true;
                        log += $"\nThe device: {device.SerialNumber} has a last active time {lastActiveTime} so continuing to check if it should be imported into VIZOR.";
                    }
                    else
                    {
                        bHasChanged = false;
                    }
                }
            }

            if (!bHasChanged)
            {
                // A device in one of these statuses passes regardless of its dates.
                if (device.Status == "DEPROVISIONED"
                    || device.Status == "DELINQUENT"
                    || device.Status == "DISABLED"
                    )
                {
                    bHasChanged = true;
                }
                else
                {
                    VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
                    CyneZo.Field serialNumberFld = assets.Fields.GetField(CoreGlobals.DtsFields.SerialNumber);
                    ConditionExpressionCollection conds = new ConditionExpressionCollection();
                    conds.AndEquals(serialNumberFld, device.SerialNumber);
                    // ID_NotFound is taken to mean that no asset record matched the serial, so a device
                    // not yet imported is let through regardless of its dates.
                    if (assets.Records.GetID(conds) == ChoiceTable.ID_NotFound)
                    {
                        log += $"\nThe device: {device.SerialNumber} has a last active time {lastActiveTime}, older than the timestamp [{timestamp} but it does not exist in VIZOR yet so we will continue to checkl and try to import it into VIZOR.";
                        bHasChanged = true;
                    }
                }
            }

            // The final message appends to any earlier text in log rather than replacing it.
            if (!bHasChanged)
            {
                log += $"\nThe device: {device.SerialNumber} has a last active time {lastActiveTime}, older than the timestamp [{timestamp} so it will NOT be imported into VIZOR.";
            }
            

            return bHasChanged;
        }

        /// <summary>
        /// Formats each non-null LastKnownNetwork entry on its own line as the IP followed by ",
        /// WAN: " and the WAN address. There is no null check before the cast and loop, so null
        /// input ends in the catch and returns an empty string.
        /// </summary>
        private string GetLastNetworkData(object sourceValue)
        {
            StringBuilder strNetworks = new StringBuilder();
            try
            {
                IList<ChromeOsDevice.LastKnownNetworkData> networks = (IList<ChromeOsDevice.LastKnownNetworkData>)sourceValue;
                foreach(ChromeOsDevice.LastKnownNetworkData network in networks)
                {
                    if (network != null)
                    {
                        strNetworks.AppendLine($"{MqCenUtils.IfNull(network.IpAddress)}, WAN: {MqCenUtils.IfNull(network.WanIpAddress)}");
                    }
                }
                MqEventLog.LogInformation($"Returning: {strNetworks}", MqEventLog.EventLogLevel.Low);
            }
            catch (Exception eX)
            {
                MqEventLog.LogError(eX);
            }
            return strNetworks.ToString();
        }

        /// <summary>
        /// Lists up to eleven active-time entries, walking backwards from the end of the list, each
        /// as date, colon, minutes and "min". For 15 entries, max is 14 and min is 4, so indices 14
        /// down to 4 are written. For 3 entries, min is clamped to 0 and all three are written. For
        /// an empty list, max is -1 and the loop does not run.
        /// </summary>
        private string GetActiveTimes(object sourceValue)
        {
            StringBuilder strActiveTimes = new StringBuilder();
            try
            {
                if (sourceValue != null)
                {
                    IList<ChromeOsDevice.ActiveTimeRangesData> times = (IList<ChromeOsDevice.ActiveTimeRangesData>)sourceValue;
                    int max = times.Count - 1;
                    int min = max - 10;
                    if (min < 0) min = 0;
                    for (int i = max; i >= min; i--)
                    {
                        ChromeOsDevice.ActiveTimeRangesData time = times[i];
                        // Dividing ActiveTime by 60000 turns milliseconds into whole minutes and
                        // truncates, so 125000 gives 2 min.
                        if (time != null) strActiveTimes.AppendLine($"{MqCenUtils.IfNull(time.Date)}: {MqCenUtils.IfNull(time.ActiveTime/60000)} min");
                    }
                }
                
                MqEventLog.LogInformation($"Returning: {strActiveTimes}", MqEventLog.EventLogLevel.Low);
            }
            catch (Exception eX)
            {
                MqEventLog.LogError(eX);
            }
            return strActiveTimes.ToString();
        }

        /// <summary>
        /// Decides whether the user, location, asset tag and notes fields are imported for this
        /// device. It returns false unless the rule's SyncCustomFields is YES. With YES, a field
        /// list naming any of those four fields gives true. Otherwise, including when no list is
        /// given, the result is true only when no asset record yet has this DeviceId as its
        /// ExternalID. An exception is logged and gives false.
        /// </summary>
        private bool ShouldImportCustomFields(ChromeOsDevice device)
        {
            bool bAssigned = false;
            try
            {
                if (_importRule.SyncCustomFields == YesNo.Values.YES)
                {
                    if (Parameters.OnlyImportTheseFields != null
                        && (Parameters.OnlyImportTheseFields.Contains(CoreGlobals.DtsFields.Allocated_To_Person.ID)
                            || Parameters.OnlyImportTheseFields.Contains(CoreGlobals.DtsFields.Location.ID)
                            || Parameters.OnlyImportTheseFields.Contains(CoreGlobals.DtsFields.AssetTag.ID)
                            || Parameters.OnlyImportTheseFields.Contains(CoreGlobals.DtsFields.Notes.ID)))
                    {
                        bAssigned = true;
                    }
                    else
                    {
                        CyneZo.Field id = _assetsProject.Fields.GetField(CoreGlobals.DtsFields.ExternalID);
                        if (_assetsProject.Records.GetRecord(id, device.DeviceId) != null)
                        {
                            bAssigned = false;
                        }
                        else
                        {
                            bAssigned = true;
                        }
                    }
                }  
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return bAssigned;
        }

        /// <summary>
        /// Appends "_DEPROVISIONED" to the AnnotatedAssetId of each row in the first table whose
        /// Status is DEPROVISIONED, so "A100" becomes "A100_DEPROVISIONED". Rows without that
        /// column, or with an empty ID, are left alone. Rows are edited in place, and true is
        /// returned when at least one row changed.
        /// </summary>
        private bool UpdateDeprovisionedAssets(DataSet dsGoogleAssets)
        {
            bool bHasUpdatedAssets = false;

            if (dsGoogleAssets.Tables.Count > 0)
            {
                foreach (DataRow row in dsGoogleAssets.Tables[0].Rows)
                {
                    if (VNDataRow.Get(row, "Status") == "DEPROVISIONED")
                    {
                        if (VNDataRow.ColumnExists(row, "AnnotatedAssetId"))
                        {
                            string assetId = VNDataRow.Get(row, "AnnotatedAssetId");
                            if (!string.IsNullOrEmpty(assetId))
                            {
                                assetId = assetId + "_DEPROVISIONED";
                                row["AnnotatedAssetId"] = assetId;
                                bHasUpdatedAssets = true;
                            }
                        }
                    }
                }
            }
            return bHasUpdatedAssets;
        }

        /// <summary>
        /// Returns true only when both arguments are non-null and no step throws. An exception
        /// partway through leaves the fields already added in place and returns false.
        /// SetModelAndManufacturer, SetLastNetworkData, GetRecentUsers and GetActiveTimes log their
        /// own exceptions, so their failures do not end the fill.
        /// </summary>
        public override bool FillSpecificData(ChromeOsDevice assetSrc, AssetBase assetToImport)
        {
            bool bResult = false;
            try
            {
                if (assetSrc != null && assetToImport != null)
                {
                    _importRule.Logger.LogInformation($"Converting Google device: {assetSrc.SerialNumber} into a VZ asset.", MqEventLog.EventLogLevel.Low);
                    /*************MANDATORY VARIABLES ***************/
                    assetToImport.AssetType = 7180;
                    // ExternalID is the Google DeviceId, the same value ShouldImportCustomFields
                    // looks up to tell new devices from existing ones.
                    assetToImport.ExternalID = assetSrc.DeviceId;
                    /************************************************/
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.ComputerName, assetSrc.DeviceId);
                    // Model is added here as sent by Google, and SetModelAndManufacturer adds it
                    // again in trimmed form.
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Model, assetSrc.Model);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Name, assetSrc.SerialNumber);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.SerialNumber, assetSrc.SerialNumber);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.SerialNumber_Discovery, assetSrc.SerialNumber);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.OSVersion, assetSrc.OsVersion);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Bios_Firmware_Version, assetSrc.FirmwareVersion);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.MAC_Address, assetSrc.MacAddress);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.System_Version, assetSrc.PlatformVersion);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.IMEI_MEID, assetSrc.Meid);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.OrderNumber, assetSrc.OrderNumber);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.OSName, "Chrome OS", "");

                    // The location is added only when it is not blank and the field list does not
                    // exclude it. A blank result, including the empty string returned when custom
                    // fields are off, adds nothing.
                    string location = GetAnnotatedLocation(assetSrc, assetSrc.AnnotatedLocation);
                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        if (Parameters.OnlyImportTheseFields == null || Parameters.OnlyImportTheseFields.Contains(CoreGlobals.DtsFields.Location.ID))
                        {
                            assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Location, location);
                        }
                    }
                    SetAnnotatedUser(assetSrc, assetToImport);
                    SetAnnotatedAssetID(assetSrc, assetToImport);
                    SetNotes(assetSrc, assetToImport);
                    SetModelAndManufacturer(assetSrc, assetToImport);
                    SetLastNetworkData(assetSrc, assetToImport);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Source_Enrollment_Time, assetSrc.LastEnrollmentTime);
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Google_Status, assetSrc.Status);
                    // location is reused to hold each formatted text below, and each one is added
                    // only when it is not blank.
                    location = GetRecentUsers(assetSrc.RecentUsers);
                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.RecentUsers, location);
                    }
                    if (assetSrc.AutoUpdateExpiration != null)
                    {
                        // AutoUpdateExpiration is handled as milliseconds since the Unix epoch,
                        // and dividing by 1000 gives seconds. For example, 86400000 becomes 86400,
                        // one day after the epoch.
                        long? autoUpdateExpiration = assetSrc.AutoUpdateExpiration;
                        autoUpdateExpiration = autoUpdateExpiration / 1000;
                        assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.AutoUpdatesExpirationDate, VNDate.UnixTimestampToDate((long)autoUpdateExpiration));
                    }

                    // ProcessOU also registers the path as an Organizational_Unit choice before it
                    // is added here.
                    location = ProcessOU(assetSrc.OrgUnitPath);
                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Organizational_Unit, location);
                    }

                    location = GetActiveTimes(assetSrc.ActiveTimeRanges);
                    if (!string.IsNullOrWhiteSpace(location))
                    {
                        assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.ActiveTimes, location);
                    }                    

                    // LastSync is stored as the source timestamp; it is the same value
                    // HasChangedInGoogleSince compares against the change cutoff.
                    assetToImport.AdditionalData.Add(CoreGlobals.DtsFields.Source_Timestamp, assetSrc.LastSync);

                    bResult = true;
                }

            }
            catch (Exception eX)
            {
                MqEventLog.LogError(eX);
            }
            return bResult;
        }

        /// <summary>
        /// Checks the device against a query of the asset project fetched with
        /// MAX_RESULTS_PER_QUERY_PAGE as its key. A missing query, or one with no conditions, lets
        /// every device through. Otherwise the query's conditions are copied with Clone, narrowed
        /// to this serial, and the device passes only when some record matches. This means a device
        /// with no matching asset record is rejected whenever the query has conditions.
        /// </summary>
        private bool ShouldBeSynchronized(ChromeOsDevice device)
        {
            bool bCanSync = true;

            VNQuery qry = _assetsProject.Queries.Get(MAX_RESULTS_PER_QUERY_PAGE);
            if (qry != null)
            {
                if (qry.ConditionExpressions.Count > 0)
                {
                    ConditionExpressionCollection conds = qry.ConditionExpressions.Clone();
                    conds.AndEquals(_assetsProject.Fields.GetField(CoreGlobals.DtsFields.SerialNumber), device.SerialNumber);
                    MqEventLog.LogInformation($"Conditions: {conds.Print()}", MqEventLog.EventLogLevel.Low);
                    if (_assetsProject.Records.GetID(conds) > 0)
                    {
                        bCanSync = true;
                        _importRule.Logger.LogInformation($"The device: {device.SerialNumber} meets the conditions of the query 'System :Sync From Google'. It will be synchronized with VIZOR.", MqEventLog.EventLogLevel.Low);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation($"The device: {device.SerialNumber} does not meet the conditions of the query 'System :Sync From Google'. It will NOT be synchronized with VIZOR.", MqEventLog.EventLogLevel.Critical);
                        bCanSync = false;
                    }
                }
            }
            return bCanSync;
        }

        /// <summary>
        /// When the page in param2 has a NextPageToken, sets it on the list request in param1,
        /// fetches the next page, stores it in param2 and returns true. On the last page it returns
        /// false and leaves param2 as it was, because setting the local list to null does not reach
        /// the caller. param1 must be a ChromeosdevicesResource.ListRequest, or the cast throws and
        /// false is returned.
        /// </summary>
        public override bool AfterPageImport(object param1, ref ChromeOsDevices param2)
        {
            bool bResult = false;

            try
            {
                var request = (ChromeosdevicesResource.ListRequest)param1;
                ChromeOsDevices list = param2;

                string message = "";
                if (!string.IsNullOrEmpty(list.NextPageToken))
                {
                    request.PageToken = list.NextPageToken;
                    message += "This is not the last page. There is one or more pages of devices to retrieve from Google.";
                    list = GoogleConnector.ExecuteRequest<ChromeOsDevices>(request, _importRule, request.PageToken);
                    param2 = list;
                    bResult = true;
                }
                else
                {
                    list = null;
                    message += ". This was the last page. There are no more pages to retrieve from Google.";
                }

                message += "(" + Parameters.FirstLogHeader + ")";
                _importRule.Logger.LogInformation(message, MqEventLog.EventLogLevel.Low);
            }
            catch (Exception eX)
            {
                MqEventLog.LogError(eX);
            }
            return bResult;
        }

        /// <summary>
        /// Hands the devices of the page held in param2 to nextPageToImport and returns true when
        /// that page has a device list. A null param2 returns false and leaves nextPageToImport
        /// unchanged. param1 is not read.
        /// </summary>
        public override bool GetPageToImport(object param1, ref ChromeOsDevices param2, ref IList<ChromeOsDevice> nextPageToImport)
        {
            bool bGetNextCollection = false;

            try
            {

                if (param2 != null)
                {
                    ChromeOsDevices source = param2;
                    nextPageToImport = source.Chromeosdevices;

                    if (nextPageToImport != null)
                    {
                        _importRule.Logger.LogInformation($"GetPageToImport, SN of next page: {nextPageToImport.Last().SerialNumber}", MqEventLog.EventLogLevel.Low);
                        bGetNextCollection = true;//read the next when done reading these            
                    }
                }

            }
            catch (Exception eX)
            {
                MqEventLog.LogError(eX);
            }
            return bGetNextCollection;
        }

        /// <summary>
        /// Uses the serial number as the common ID, the same key that ValidateAdd's resume check
        /// and HasChangedInGoogleSince's record lookup use.
        /// </summary>
        public override string GetCommonID(ChromeOsDevice sourceEntity)
        {
            return sourceEntity.SerialNumber;
        }
    }
}
