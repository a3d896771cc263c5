/*
 * Holds ExternalLogon's session, opened in its constructor and closed by its finalizer.
 */
using MqCenCore;

namespace ServiceCensusCore
{
    public partial class ExternalLogon
    {
        private MqCensusSessionCore _session;
    }
}
