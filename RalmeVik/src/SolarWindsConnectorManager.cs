/*
 * Connector over the Solarwinds export folder whose Import runs a path-mapping rule and then an
 * inventory rule. It pauses 4000 ms after each, about 8 seconds of waiting in total. An exception
 * from either rule is logged and ends the import.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Threading;

namespace RalmeVik
{
    class SolarWindsConnectorManager : BaseExtConnectorManager
    {
        protected override String DATA_EXPORT_FOLDER { get; } = "Solarwinds";

        #region Constructors
        public SolarWindsConnectorManager(MqCensusSessionCore session) :
            base(session, ConfigurationItem.RecordIDs.SolarWinds_Connector)
        {
        }
        #endregion

        #region Public methods
        public override void Import()
        {
            try
            {
                // Pause length in milliseconds, used after each rule.
                int threadSleep = 4000;

                ImportManagerTool importManag = new ImportManagerTool();
                importManag.Import(ImportManagerTool.ImportRuleID.MapPaths_SolarWindsInvScans);
                Thread.Sleep(threadSleep);

                importManag.Import(ImportManagerTool.ImportRuleID.SolarWindsSQLInventory);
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
