using MqCenCore;
using MqUtilsNET;
using System.Collections.Generic;
using System.Linq;

namespace RecordImporter
{
    public partial class JAMFComputer
    {
        private readonly VNProject assetProject;
        private ImportRule ImportRule { get; set; }
        //The computers page being imported (0: the first)
        private int _page;

        public int id { get; set; }
        public string name { get; set; }

        /// <summary>The computers of the page (RootComputer JSON), each as its own item.</summary>
        public override bool GetPageToImport(object param1, ref JAMFComputers page, ref IList<JAMFComputer> nextPageToImport)
        {
            List<JAMFComputers> computers = page == null ? null : VNString.JSON_Deserialize<RootComputer>(page.Result)?.computers;
            nextPageToImport = computers?.Select(c => { var item = new JAMFComputer(assetProject, ImportRule); item.sync(c); return item; }).ToList<JAMFComputer>();
            return nextPageToImport != null && nextPageToImport.Count > 0;
        }

        /// <summary>Fetches the next page of computers; whether there was an answer.</summary>
        public override bool AfterPageImport(object param1, ref JAMFComputers page)
        {
            page = new JAMFProvider(ImportRule).GetComputers(ImportRule, ++_page);
            return page != null;
        }

        /// <summary>A JAMF computer is a desktop asset with its ID and name.</summary>
        public override bool FillSpecificData(JAMFComputer sourceObj, AssetBase targetObject)
        {
            targetObject.AssetType = 1;
            return Convert(sourceObj, targetObject);
        }
    }
}
