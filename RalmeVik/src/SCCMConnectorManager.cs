/*
 * Connector over the SCCM export folder whose Import runs seven import rules in a fixed order. It
 * pauses 4000 ms after each rule, about 28 seconds in total. The first rule that throws stops the
 * remaining ones, and the error is logged.
 */
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using System;
using System.Threading;
using CyneZo;

namespace RalmeVik
{
    class SCCMConnectorManager : BaseExtConnectorManager
    {
        protected override String DATA_EXPORT_FOLDER { get; } = "SCCM";

        #region Constructors
        public SCCMConnectorManager(MqCensusSessionCore session) :
            base(session, ConfigurationItem.RecordIDs.SCCM_Connector)
        {
        }
        #endregion

        #region Public methods
        public override void Import()
        {
            try
            {
                // Each MapPaths rule runs just before the matching inventory XML rule, and users,
                // groups and group members follow in that order.
                int threadSleep = 4000;

                ImportManagerTool importManag = new ImportManagerTool();
                importManag.Import(ImportManagerTool.ImportRuleID.MapPaths_ConfigMgrSWInventory);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.ConfigMgrSWInventoryXml);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.MapPaths_ConfigMgrInventory);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.ConfigMgrInventoryXml);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.ConfigMgrUsers);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.ConfigMgrGroups);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.ConfigMgrGroupMembers);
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
