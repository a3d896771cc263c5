/*
 * Adds a MqCensusSessionCore field to Oauth2MailController, shared by its partial files.
 */
using MqCenCore;

namespace ServiceCensusCore
{
    public partial class Oauth2MailController
    {
        private MqCensusSessionCore _session;
    }
}
