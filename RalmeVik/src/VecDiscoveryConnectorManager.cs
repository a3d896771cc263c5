/*
 * Connector over the VAM export folder whose Import runs five import rules in a fixed order. It
 * pauses 4000 ms after each, about 20 seconds in total. The first rule that throws skips the
 * remaining ones, and the error is logged.
 */
using System;
using MqCenCore;
using CyneZo;
using System.Threading;
using MqUtilsNET;

namespace RalmeVik
{
    class VecDiscoveryConnectorManager : BaseExtConnectorManager
    {
        protected override String DATA_EXPORT_FOLDER { get; } = "VAM";

        #region Constructors
        public VecDiscoveryConnectorManager(MqCensusSessionCore session) :
            base(session, ConfigurationItem.RecordIDs.VectorDiscovery_Connector)
        {
        }
        #endregion

        #region Public methods
        public override void Import()
        {
            try
            {
                int threadSleep = 4000;

                ImportManagerTool importManag = new ImportManagerTool();
                // The path mapping for inventory files runs before the inventory XML rule, the two
                // CSV rules follow, and the CSV discovery mapping runs last.
                importManag.Import(ImportManagerTool.ImportRuleID.MapPaths_SWInvFiles);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.SWInventoryXmlFiles);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.CSVFileCenExport);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.CSVFileVectorInventory);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.MapPaths_CSVSWDiscovery);
                Thread.Sleep(threadSleep);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
        #endregion
    }
}
