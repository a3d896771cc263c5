using MqCenCore;
using System.Collections.Generic;

namespace RecordImporter
{
    public partial class JAMFImporter
    {
        //The assets project the devices are imported to
        private VNProject _assetProject;
    }

    public partial class JAMFDevices
    {
        //The devices of the page
        internal List<JAMFDevice> list;
    }

    partial class JAMFAssetImporter
    {
        //The assets project the devices are imported to
        private readonly VNProject _assetProject;
    }
}
