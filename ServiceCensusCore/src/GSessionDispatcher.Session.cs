/*
 * Adds a MqCensusSessionCore field to GSessionDispatcher, shared by its partial files.
 */
namespace ServiceCensusCore
{
    public partial class GSessionDispatcher
    {
        private MqCenCore.MqCensusSessionCore _session;
    }
}
