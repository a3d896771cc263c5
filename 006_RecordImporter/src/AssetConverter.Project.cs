using MqCenCore;

namespace RecordImporter
{
    public partial class AssetConverter<S, U>
    {
        //The assets project the converter imports to
        private VNProject _projectAssets;
    }
}
