using CyneZo;
using MqUtilsNET;
using System.Collections.Generic;
using System.Linq;

namespace MqCenCore
{
    /// <summary>An asset: a record of an assets project.</summary>
    public class Asset
    {
        /// <summary>Where an asset is in its life.</summary>
        public enum StatusLifeCycle
        {
            Ready = 2,
            Repair = 3,
            Lost = 5
        }

        /// <summary>The fields every assets project has.</summary>
        public static class DtsFields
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
}
