using MqCenCore;

namespace RecordImporter
{
    public partial class AzureImporter
    {
        //The assets project the devices are imported to
        private VNProject _assetProject;
    }
}
