using MqCenCore;

namespace RecordImporter
{
    public partial class AzureAssetImporter
    {
        //The assets project the devices are imported to
        private readonly VNProject _assetProject;
    }
}
