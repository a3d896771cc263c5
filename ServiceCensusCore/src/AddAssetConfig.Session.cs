/*
 * Adds a MqCensusSessionCore field to AddAssetConfig, shared by its partial files.
 */
namespace ServiceCensusCore
{
    public partial class AddAssetConfig
    {
        private MqCenCore.MqCensusSessionCore _session;
    }
}
