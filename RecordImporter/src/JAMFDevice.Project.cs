using MqCenCore;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RecordImporter
{
    /// <summary>A JAMF mobile device: the converter, and each device of a page as JAMF lists it.</summary>
    public partial class JAMFDevice
    {
        private VNProject _assetProject;
        private ImportRule _importRule;
        //The devices page being imported (0: the first)
        private int _page;

        [JsonConstructor]
        private JAMFDevice()
        {
        }

        public int id { get; set; }
        public string name { get; set; }
        public string serial_number { get; set; }
        public string model { get; set; }
        public string wifi_mac_address { get; set; }

        public override bool GetPageToImport(object param1, ref JAMFDevices page, ref IList<JAMFDevice> nextPageToImport)
        {
            nextPageToImport = page?.list;
            return nextPageToImport != null && nextPageToImport.Count > 0;
        }

        /// <summary>Fetches the next page of devices; whether there was an answer.</summary>
        public override bool AfterPageImport(object param1, ref JAMFDevices page)
        {
            page = new JAMFProvider(_importRule).GetDevices(_importRule, ++_page);
            return page != null;
        }

        /// <summary>The device's ID, name, serial number, model (and the asset type it names) and Wi-Fi address.</summary>
        public override bool FillSpecificData(JAMFDevice sourceObj, AssetBase targetObject)
        {
            targetObject.ExternalID = sourceObj.id.ToString();
            targetObject.Name = sourceObj.name;
            targetObject.SerialNumber = sourceObj.serial_number;
            targetObject.AdditionalData.Add(Asset.DtsFields.Model, sourceObj.model);
            targetObject.AdditionalData.Add(Asset.DtsFields.MAC_Address, sourceObj.wifi_mac_address);
            targetObject.AssetType = new AssetMaintenance(_session).GetAssetType(sourceObj.model);
            return true;
        }
    }
}
