using MqCenCore;

namespace RecordImporter
{
    public partial class GoogleAssetImporter
    {
        //The assets project the devices are imported to
        private VNProject _assetProject;
    }
}
