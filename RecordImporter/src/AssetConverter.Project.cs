using MqCenCore;

namespace RecordImporter
{
    public partial class AssetConverter<S, U>
    {
        //The assets project the converter imports to
        private VNProject _projectAssets;

        //For source records that are read into converter objects (JAMF's)
        protected AssetConverter()
        {
        }
    }
}
