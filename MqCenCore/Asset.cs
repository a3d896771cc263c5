using CyneZo;
using MqUtilsNET;
using System.Collections.Generic;
using System.Linq;

namespace MqCenCore
{
    /// <summary>
    /// An asset: a record of an assets project. Its kind is its Asset_Class_ID (none: an asset;
    /// else an asset type, a bulk asset, an asset request or a purchase line). Resources (assets
    /// that people are given) have a provisioning status and the actions linked to them in
    /// tblActRes (the action, the resource, the status it serves; 0: any).
    /// </summary>
    public class Asset
    {
        private readonly DtsRecord _record;

        public Asset(VNProject project, int assetID) : this(new DtsRecord(project.Session, project, assetID))
        {
        }

        public Asset(DtsRecord record)
        {
            _record = record;
        }

        internal DtsRecord Record
        {
            get { return _record.Exists ? _record : null; }
        }

        public DtsRecord DtsRecAsset
        {
            get { return _record; }
        }

        public string SerialNumber
        {
            get { return _record.GetFieldValueS(DtsFields.SerialNumber); }
        }

        /// <summary>Statuses that take an asset out of use.</summary>
        public enum AssetStatusType
        {
            Deleted_or_Returned = 5
        }

        /// <summary>A key (external ID, email, logon) of the person the asset is for, as an import found it.</summary>
        public string PrimaryUser { get; set; }

        /// <summary>Allocates the asset to the person.</summary>
        public void Assign(UserAccount user)
        {
            _record.UpdateField(DtsFields.Allocated_To_Person.ID, user.ID);
        }

        public void SetProvisioningStatus(int status)
        {
            _record.UpdateField(DtsFields.Provisioning_Status.ID, status);
        }

        /// <summary>The actions linked to the resource for the status (0: for any status).</summary>
        public int[] GetDefinedActionIDs(int status)
        {
            var sql = new SQLStatementBuilder();
            sql.Select("nActID", "tblActRes");
            sql.AddEqualCondition("nResID", _record.ID);
            if (status != 0)
            {
                sql.AddEqualCondition("nStatus", status);
            }
            return _record.Project.DataStore(VNDataStore.DataStoreType.cenDat).Execute_GetIDs(sql) ?? new int[0];
        }

        /// <summary>The kinds of record of an assets project besides assets (Asset_Class_ID).</summary>
        public enum AssetClass
        {
            AssetType = 2
        }

        /// <summary>What may be done to a device at its source (a Google action names one by name or number).</summary>
        public enum Action
        {
            DifferentModelReplacement = 1,
            Retired = 2,
            SameModelReplacement = 3,
            UpgradeTransfer = 4,
            Disable = 5,
            Reenable = 6,
            PowerwashDevice = 7,
            WipeUserAccounts = 8,
            RebootDevice = 9
        }

        /// <summary>Where an asset is in its life.</summary>
        /// <summary>
        /// Whether a check-in (1: back in stock), check-out (2: to a person) or repair (3) may be
        /// done to an asset of that status: a lost asset takes none, a check-out needs one in stock,
        /// a repair one not in repair.
        /// </summary>
        public static bool IsValidNewStatus(int checkOption, StatusLifeCycle status)
        {
            switch (checkOption)
            {
                case 1:
                    return status != StatusLifeCycle.Lost;
                case 2:
                    return status == StatusLifeCycle.Ready;
                case 3:
                    return status != StatusLifeCycle.Lost && status != StatusLifeCycle.Repair;
                default:
                    return false;
            }
        }

        public enum StatusLifeCycle
        {
            Ready = 2,
            Repair = 3,
            Lost = 5
        }

        /// <summary>The fields every assets project has.</summary>
        public class DtsFields
        {
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(1, "tName");
            public static readonly DeclaredDtsField SerialNumber = new DeclaredDtsField(2, "tSerialNumber");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(3, "nStatus");
            public static readonly DeclaredDtsField AssetType = new DeclaredDtsField(4, "nAssetType");
            public static readonly DeclaredDtsField AssetTag = new DeclaredDtsField(8, "tAssetTag");
            public static readonly DeclaredDtsField Allocated_To_Person = new DeclaredDtsField(10, "nAllocatedTo");
            public static readonly DeclaredDtsField AssetTypeFull = new DeclaredDtsField(11, "tAssetTypeFull");
            public static readonly DeclaredDtsField Asset_Class_ID = new DeclaredDtsField(12, "nAssetClassID");
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(13, "tExternalID");
            public static readonly DeclaredDtsField ExternalID_Excel = new DeclaredDtsField(14, "tExternalIDExcel");
            public static readonly DeclaredDtsField ExternalID_VecDiscovery = new DeclaredDtsField(15, "tExternalIDVecDiscovery");
            public static readonly DeclaredDtsField CPU_Speed = new DeclaredDtsField(16, "tCPUSpeed");
            public static readonly DeclaredDtsField Memory = new DeclaredDtsField(17, "tMemory");
            public static readonly DeclaredDtsField CPU = new DeclaredDtsField(18, "tCPU");
            public static readonly DeclaredDtsField MAC_Address = new DeclaredDtsField(19, "tMACAddress");
            public static readonly DeclaredDtsField OSName = new DeclaredDtsField(20, "tOSName");
            public static readonly DeclaredDtsField OSVersion = new DeclaredDtsField(21, "tOSVersion");
            public static readonly DeclaredDtsField Model = new DeclaredDtsField(22, "tModel");
            public static readonly DeclaredDtsField Manufacturer = new DeclaredDtsField(23, "tManufacturer");
            public static readonly DeclaredDtsField Location = new DeclaredDtsField(24, "nLocation");
            public static readonly DeclaredDtsField School = new DeclaredDtsField(25, "nSchool");
            public static readonly DeclaredDtsField IntegrationSource = new DeclaredDtsField(26, "nIntegrationSource");
            public static readonly DeclaredDtsField Source_Type = new DeclaredDtsField(27, "nSourceType");
            public static readonly DeclaredDtsField Last_Imported_Date = new DeclaredDtsField(28, "dLastImportedDate");
            public static readonly DeclaredDtsField Last_Imported_Time = new DeclaredDtsField(29, "dLastImportedTime");
            public static readonly DeclaredDtsField Source_Name = new DeclaredDtsField(30, "tSourceName");
            public static readonly DeclaredDtsField Organization = new DeclaredDtsField(31, "nOrganization");
            public static readonly DeclaredDtsField Expiration_Date = new DeclaredDtsField(32, "dExpirationDate");
            public static readonly DeclaredDtsField Provisioning_Status = new DeclaredDtsField(33, "Status");
            public static readonly DeclaredDtsField Current_Quantity = new DeclaredDtsField(36, "nCurrentQuantity");
            public static readonly DeclaredDtsField Total_Allocated = new DeclaredDtsField(37, "nTotalAllocated");
            public static readonly DeclaredDtsField Total_Purchased = new DeclaredDtsField(38, "nTotalPurchased");
            public static readonly DeclaredDtsField Total_Costs_Over_Time = new DeclaredDtsField(39, "cTotalCostsOverTime");
            public static readonly DeclaredDtsField Average_Total_Cost_Per_Unit = new DeclaredDtsField(40, "cAverageTotalCostPerUnit");
            public static readonly DeclaredDtsField Amount_to_Order = new DeclaredDtsField(41, "nAmountToOrder");
            public static readonly DeclaredDtsField Maximum_Quantity = new DeclaredDtsField(42, "nMaximumQuantity");
            public static readonly DeclaredDtsField Quantity = new DeclaredDtsField(43, "Quantity");
            public static readonly DeclaredDtsField Related_Bulk_Asset = new DeclaredDtsField(44, "nRelatedBulkAsset");
            public static readonly DeclaredDtsField Number_Requested = new DeclaredDtsField(45, "nNumberRequested");
            public static readonly DeclaredDtsField Asset_Request_Owner = new DeclaredDtsField(46, "nAssetRequestOwner");
            public static readonly DeclaredDtsField Asset_Request_Level_1_Approvers = new DeclaredDtsField(47, "mLevel1Approvers");
            public static readonly DeclaredDtsField No_Approval_Needed_Level_1 = new DeclaredDtsField(48, "mNoApprovalLevel1");
            public static readonly DeclaredDtsField Asset_Request_Level_2_Approvers = new DeclaredDtsField(49, "mLevel2Approvers");
            public static readonly DeclaredDtsField No_Approval_Needed_Level_2 = new DeclaredDtsField(50, "mNoApprovalLevel2");
            public static readonly DeclaredDtsField Asset_Request_Level_3_Approvers = new DeclaredDtsField(51, "mLevel3Approvers");
            public static readonly DeclaredDtsField No_Approval_Needed_Level_3 = new DeclaredDtsField(52, "mNoApprovalLevel3");
            public static readonly DeclaredDtsField Asset_Request_Priority = new DeclaredDtsField(53, "nAssetRequestPriority");
            public static readonly DeclaredDtsField Asset_Request_WorkTeam = new DeclaredDtsField(54, "nAssetRequestWorkTeam");
            public static readonly DeclaredDtsField Approval_Needed_For = new DeclaredDtsField(55, "nApprovalNeededFor");
            public static readonly DeclaredDtsField Minimum_Approvers_Required = new DeclaredDtsField(56, "nMinimumApproversRequired");
            public static readonly DeclaredDtsField Allocation_Rule = new DeclaredDtsField(57, "nAllocationRule");
            /// <summary>The action (a name or number of Asset.Action) waiting to be done at the device's source.</summary>
            public static readonly DeclaredDtsField ToDoActions = new DeclaredDtsField(87, "tToDoActions");
            public static readonly DeclaredDtsField ActivityLog = new DeclaredDtsField(88, "mActivityLog");
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(0, DBTable.DEFAULT_FLD_ID);
            // A monitored resource's (the Resource Monitor project).
            public static readonly DeclaredDtsField LastAudit = new DeclaredDtsField(89, "dLastAudit");
            public static readonly DeclaredDtsField User_Confirmation = new DeclaredDtsField(90, "dUserConfirmation");
            /// <summary>The key of the link that a person follows to accept the asset.</summary>
            public static readonly DeclaredDtsField UIDAcceptAsset = new DeclaredDtsField(91, "tUIDAcceptAsset");
            public static readonly DeclaredDtsField Location_Latitude = new DeclaredDtsField(92, "cLocationLatitude");
            public static readonly DeclaredDtsField Location_Longitude = new DeclaredDtsField(93, "cLocationLongitude");
            public static readonly DeclaredDtsField Primary_User = new DeclaredDtsField(94, "tPrimaryUser");
            public static readonly DeclaredDtsField Track_As = new DeclaredDtsField(95, "nTrackAs");
            public static readonly DeclaredDtsField Required_Assets = new DeclaredDtsField(96, "mRequiredAssets");
            public static readonly DeclaredDtsField ActionOnAssignmentLimit = new DeclaredDtsField(97, "nActionOnAssignmentLimit");
            public static readonly DeclaredDtsField Send_For_Repair = new DeclaredDtsField(98, "fSendForRepair");
            public static readonly DeclaredDtsField Submitter = new DeclaredDtsField(58, "nSubmitter");
            public static readonly DeclaredDtsField IP_Address = new DeclaredDtsField(60, "tIPAddress");
            public static readonly DeclaredDtsField WAN_Address = new DeclaredDtsField(61, "tWANAddress");
            public static readonly DeclaredDtsField Manufacturer_Discovery = new DeclaredDtsField(62, "tManufacturerDiscovery");
            public static readonly DeclaredDtsField Organizational_Unit = new DeclaredDtsField(63, "nOrgUnit");
            public static readonly DeclaredDtsField ComputerName = new DeclaredDtsField(64, "tComputerName");
            public static readonly DeclaredDtsField SerialNumber_Discovery = new DeclaredDtsField(65, "tSerialNumberDiscovery");
            public static readonly DeclaredDtsField Bios_Firmware_Version = new DeclaredDtsField(66, "tBiosFirmwareVersion");
            public static readonly DeclaredDtsField System_Version = new DeclaredDtsField(67, "tSystemVersion");
            public static readonly DeclaredDtsField IMEI_MEID = new DeclaredDtsField(68, "tIMEI");
            public static readonly DeclaredDtsField OrderNumber = new DeclaredDtsField(69, "tOrderNumber");
            public static readonly DeclaredDtsField Source_Enrollment_Time = new DeclaredDtsField(70, "dSourceEnrollmentTime");
            public static readonly DeclaredDtsField Google_Status = new DeclaredDtsField(71, "tGoogleStatus");
            public static readonly DeclaredDtsField RecentUsers = new DeclaredDtsField(72, "mRecentUsers");
            public static readonly DeclaredDtsField AutoUpdatesExpirationDate = new DeclaredDtsField(73, "dAutoUpdateExpiration");
            public static readonly DeclaredDtsField ActiveTimes = new DeclaredDtsField(74, "mActiveTimes");
            public static readonly DeclaredDtsField Source_Timestamp = new DeclaredDtsField(75, "dSourceTimestamp");
            public static readonly DeclaredDtsField Notes = new DeclaredDtsField(76, "mNotes");
            public static readonly DeclaredDtsField Is_Virtual = new DeclaredDtsField(77, "fIsVirtual");
            public static readonly DeclaredDtsField Assignee_Category = new DeclaredDtsField(78, "tAssigneeCategory");
            public static readonly DeclaredDtsField Domain_Name = new DeclaredDtsField(79, "tDomainName");
            public static readonly DeclaredDtsField Managed = new DeclaredDtsField(80, "tManaged");
            public static readonly DeclaredDtsField LastActiveTime = new DeclaredDtsField(81, "dLastActiveTime");
            public static readonly DeclaredDtsField Network_Card = new DeclaredDtsField(82, "tNetworkCard");
            public static readonly DeclaredDtsField Purchased = new DeclaredDtsField(5, "dPurchased");
            public static readonly DeclaredDtsField Cost = new DeclaredDtsField(6, "cCost");
            public static readonly DeclaredDtsField Warranty_Months = new DeclaredDtsField(83, "nWarrantyMonths");
            public static readonly DeclaredDtsField Warranty_Expiration_Date = new DeclaredDtsField(84, "dWarrantyExpiration");
            public static readonly DeclaredDtsField Useful_Life_Months = new DeclaredDtsField(85, "nUsefulLifeMonths");
            public static readonly DeclaredDtsField Current_Value = new DeclaredDtsField(86, "cCurrentValue");
            /// <summary>The asset's state: its Status.</summary>
            public static readonly DeclaredDtsField State = Status;
        }
    }

    /// <summary>Asset states (the values of Status) that the importers check.</summary>
    public enum VZStatus
    {
        Active = 1
    }

    /// <summary>The core's declared fields: those of the assets (Asset.DtsFields).</summary>
    public static class CoreGlobals
    {
        public class DtsFields : Asset.DtsFields
        {
        }
    }

    /// <summary>
    /// An asset as an importer builds it: its values for the assets project (AdditionalData),
    /// which the named properties read and write.
    /// </summary>
    public class AssetBase
    {
        public AssetBase(VNProject project)
        {
            AdditionalData = new FieldValueCollection(project);
        }

        public int ID { get; set; }
        public FieldValueCollection AdditionalData { get; private set; }

        public string Name
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.Name); }
            set { AdditionalData.Add(Asset.DtsFields.Name, value); }
        }

        public string SerialNumber
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.SerialNumber); }
            set { AdditionalData.Add(Asset.DtsFields.SerialNumber, value); }
        }

        public string AssetTag
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.AssetTag); }
            set { AdditionalData.Add(Asset.DtsFields.AssetTag, value); }
        }

        public string ExternalID
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.ExternalID); }
            set { AdditionalData.Add(Asset.DtsFields.ExternalID, value); }
        }

        public string ToDoActions
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.ToDoActions); }
            set { AdditionalData.Add(Asset.DtsFields.ToDoActions, value); }
        }

        public int AssetType
        {
            get { return AdditionalData.GetValueL(Asset.DtsFields.AssetType); }
            set { AdditionalData.Add(Asset.DtsFields.AssetType, value); }
        }

        public int AllocatedToPerson
        {
            get { return AdditionalData.GetValueL(Asset.DtsFields.Allocated_To_Person); }
            set { AdditionalData.Add(Asset.DtsFields.Allocated_To_Person, value); }
        }

        public string Notes
        {
            get { return AdditionalData.GetValueS(Asset.DtsFields.Notes); }
            set { AdditionalData.Add(Asset.DtsFields.Notes, value); }
        }

        /// <summary>A key of the person the asset is for, as the source gives it.</summary>
        public string PrimaryUser { get; set; }

        /// <summary>The people the source saw using the asset.</summary>
        public List<string> RecentUsers { get; } = new List<string>();
    }

    /// <summary>Adds assets to an assets project.</summary>
    public class AssetCreator
    {
        private readonly VNProject _project;

        public AssetCreator(VNProject project)
        {
            _project = project;
        }

        /// <summary>A new asset of the type with the values; its ID, or 0 with the reason in updateResults.</summary>
        public int Create(int assetTypeID, FieldValueCollection values, out UpdatableDtsRecord.UpdateResults updateResults)
        {
            updateResults = new UpdatableDtsRecord.UpdateResults();
            var toSave = new FieldValueCollection(_project);
            toSave.Add(values.List);
            toSave.Add(Asset.DtsFields.AssetType, assetTypeID);
            int id = _project.Records.Create(toSave);
            if (id == 0)
            {
                updateResults.Message = _project.DataStore(VNDataStore.DataStoreType.cenDat).LastErrorMessage;
            }
            return id;
        }
    }

    public class UpdatableDtsRecord
    {
        /// <summary>What went wrong saving a record ("" when nothing did).</summary>
        public class UpdateResults
        {
            public string Message { get; set; } = "";
        }
    }

    /// <summary>The asset types of a project: the values of its AssetType field's choice list.</summary>
    public class AssetTypeCollection
    {
        private readonly VNProject _project;

        public AssetTypeCollection(VNProject project)
        {
            _project = project;
        }

        /// <summary>The type of that name, or one of the names' aliases (null when there is none).</summary>
        public ChoiceValue Get(string name)
        {
            ChoiceTable types = _project.Fields.GetField(Asset.DtsFields.AssetType)?.ChoiceValues;
            if (types == null)
            {
                return null;
            }
            types.FirstNameFromAlias(name, out int id);
            return id > 0 ? types.GetChoice(id) : null;
        }
    }

    /// <summary>Upkeep of the assets project: the asset types that imported device names stand for.</summary>
    public class AssetMaintenance
    {
        private readonly VNProject _assets;

        public AssetMaintenance(MqCensusSessionCore session)
        {
            _assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
        }

        /// <summary>Gives the asset the type of that name or alias; whether there is one.</summary>
        public bool GetAssetypeFromDt(string name, AssetBase asset)
        {
            ChoiceValue type = new AssetTypeCollection(_assets).Get(name);
            if (type != null)
            {
                asset.AssetType = type.ID;
            }
            return type != null;
        }

        /// <summary>Assets (not of a class) without a cost get the cost of their asset type's record (of the same ID as the type).</summary>
        public void SetAssetTypeCost()
        {
            var types = new SQLStatementBuilder();
            types.AddEqualCondition(Asset.DtsFields.Asset_Class_ID, (int)Asset.AssetClass.AssetType);
            types.AddCondition_IsNotNull(Asset.DtsFields.Cost);
            foreach (int typeID in _assets.Records.GetIDs(types))
            {
                var assets = new SQLStatementBuilder();
                assets.AddEqualCondition(Asset.DtsFields.AssetType, typeID);
                assets.AddCondition_IsNull(Asset.DtsFields.Cost);
                assets.AddCondition_IsNull(Asset.DtsFields.Asset_Class_ID);
                int[] ids = _assets.Records.GetIDs(assets);
                FieldValueCollection values = _assets.FieldValuesToSave();
                values.Add(Asset.DtsFields.Cost, _assets.Records.GetRecord(typeID).GetFieldValueC(Asset.DtsFields.Cost));
                _assets.Records.Update(ids, values);
                MqEventLog.LogInformation("SetAssetTypeCost: " + ids.Length + " assets of type " + typeID + " got its cost");
            }
        }

        /// <summary>The first asset type whose name is a word of the text (0 for none).</summary>
        public int GetAssetType(string text)
        {
            string[] words = (text ?? "").Split(new[] { ' ', '-', '_', '(', ')' }, System.StringSplitOptions.RemoveEmptyEntries);
            ChoiceValue type = _assets.Fields.GetField(Asset.DtsFields.AssetType).ChoiceValues.GetChoices()
                .FirstOrDefault(c => words.Contains(c.Name, System.StringComparer.OrdinalIgnoreCase));
            return type?.ID ?? 0;
        }
    }
}
