/*
 * Reads the first user-import rule whose source is GoogleDirectory and takes its Enabled flag,
 * which stays false when no rule exists. Callers run Sync only when IsEnabled is true, so the rule
 * is present there. Sync launches VNConfigUtils.exe from this assembly's folder. When the rule's
 * schedule is due it runs the full-sync action and then FinishRun; otherwise it runs the plain
 * sync action at below-normal priority.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace RalmeVik
{
    class GoogleConnectorManager
    {

        #region Members
        private Boolean _enabled = false;
        private MqCensusSessionCore _session;
        private ImportRule _gIntegr;
        #endregion

        #region Constructors
        public GoogleConnectorManager(MqCensusSessionCore session)
        {
            this._session = session;
            this._gIntegr = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.User, ImportRule.SourceSystemType.GoogleDirectory, session);
            if (_gIntegr != null)
            {
                _enabled = _gIntegr.Enabled;
            }
            MqEventLog.LogInformation("GSuiteConnector.IsEnabled: " + _enabled);
        }
        #endregion

        #region Properties
        public bool IsEnabled
        {
            get { return this._enabled; }
        }
        #endregion

        #region Methods
        public void Import()
        {
        }

        /// <summary>
        /// Sync to gsuite the imported Users, and if it's the right time, also update groups and Org Units
        /// </summary>
        public void Sync()
        {
            VNProcess process = new VNProcess();
            ScheduledTask recUpdgSchedule = _gIntegr.GetScheduledTask();
            // When the rule has no scheduled task, Sync launches nothing.
            if (recUpdgSchedule != null)
            {
                if (recUpdgSchedule.IsTimeToRun())
                {
                    // The argument is a space followed by the integer value of the action enum.
                    process.RunCommand(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VNConfigUtils.exe"),
                               " " + (int)AppExecutableActions.SyncGoogleFull);
                    recUpdgSchedule.FinishRun();
                }
                else
                {
                    process.RunCommand(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VNConfigUtils.exe"),
                               " " + (int)AppExecutableActions.SyncGoogle, false, true, 0, ProcessPriorityClass.BelowNormal);
                }
            }
        }

        #endregion

    }
}
