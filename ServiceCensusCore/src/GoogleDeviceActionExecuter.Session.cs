/*
 * Adds a MqCensusSessionCore field to GoogleDeviceActionExecuter, shared by its partial files.
 */
namespace ServiceCensusCore
{
    public partial class GoogleDeviceActionExecuter
    {
        private MqCenCore.MqCensusSessionCore _session;
    }
}
