/*
 * Part of a device class that stores the import rule and connector it is built with and passes the
 * project's session and the rule to its base.
 */
using MqCenCore;

namespace RecordImporter
{
    public partial class AzureIntuneDevice
    {
        private readonly ImportRule _importRule;
        //The rule's connection to Graph, for the next pages
        private readonly AzureConnector _connector;

        /// <summary>
        /// A null assetProject throws at assetProject.Session before any field is set; the project
        /// itself is not kept.
        /// </summary>
        public AzureIntuneDevice(VNProject assetProject, ImportRule importRule, AzureConnector connector) : base(assetProject.Session, importRule)
        {
            _importRule = importRule;
            _connector = connector;
        }
    }
}
