/*
 * Holds, for this partial class, the import rule, an AzureConnector built from that rule and the
 * GraphServiceClient the connector returns. All three are set once in the constructor, which
 * passes the project's session and the rule to the base class.
 */
using Microsoft.Graph;
using MqCenCore;

namespace RecordImporter
{
    public partial class AzureDevice
    {
        private readonly ImportRule _importRule;
        //The rule's connection to Graph, for the devices' owners and users
        private readonly AzureConnector _connector;
        private readonly GraphServiceClient _graphSvcClient;

        public AzureDevice(VNProject assetProject, ImportRule importRule) : base(assetProject.Session, importRule)
        {
            _importRule = importRule;
            _connector = new AzureConnector(importRule);
            _graphSvcClient = _connector.GetGraphClient();
        }
    }
}
