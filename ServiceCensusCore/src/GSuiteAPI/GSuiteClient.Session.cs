/*
 * Adds a MqCensusSessionCore field to GSuiteClient, shared by its partial files.
 */
namespace GSuiteAPI
{
    public partial class GSuiteClient
    {
        private MqCenCore.MqCensusSessionCore _session;
    }
}
