using CyneZo;

namespace MqCenCore
{
    /// <summary>An asset: a record of an assets project.</summary>
    public class Asset
    {
        /// <summary>The fields every assets project has.</summary>
        public static class DtsFields
        {
            public static readonly DeclaredDtsField SerialNumber = new DeclaredDtsField(2, "tSerialNumber");
            public static readonly DeclaredDtsField AssetTag = new DeclaredDtsField(8, "tAssetTag");
            public static readonly DeclaredDtsField AssetTypeFull = new DeclaredDtsField(11, "tAssetTypeFull");
            public static readonly DeclaredDtsField Asset_Class_ID = new DeclaredDtsField(12, "nAssetClassID");
        }
    }
}
