/*
 * Base class for connectors that can launch an external exporter and then run a fixed sequence of
 * imports. Each subclass supplies a folder name and a configuration item ID. The constructor loads
 * that item as a ScheduledTask and prepares the folder. ExecuteImportTasks creates the subclass
 * from a session and, when the task is enabled, calls GetDataFromSource and then the subclass's
 * Import. GetDataFromSource launches the exporter only when the UseLocalConnector field is Yes and
 * the schedule is due.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.IO;

namespace RalmeVik
{
    abstract class BaseExtConnectorManager
    {
        #region Members   
        protected ScheduledTask _importRec;
        protected MqCensusSessionCore _session;
        protected abstract String DATA_EXPORT_FOLDER
        {
            get;
        }
        #endregion

        #region Constructors
        public BaseExtConnectorManager(MqCensusSessionCore session, ConfigurationItem.RecordIDs configItemID)
        {
            this._session = session;
            this._importRec = new ScheduledTask(_session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems), configItemID);
            this._importRec.SetEnabledFromInterval();
            MqEventLog.LogInformation("BaseExtConnectorManager.BaseExtConnectorManager Connector initializing:" + configItemID);
            ExtConnectorSetup setup = new ExtConnectorSetup();
            // Subclasses set DATA_EXPORT_FOLDER with an auto-property initializer, which C# runs
            // before this base constructor, so the override already returns a value such as "SCCM"
            // here.
            setup.Setup(Path.Combine(MqUtilsNET.VIZORInstallationPaths.DataExportFolder(), this.DATA_EXPORT_FOLDER));
        }
        #endregion

        #region Public properities
        public bool Enabled
        {
            get
            {
                return this._importRec.Enabled == YesNo.Values.Yes;
            }
        }
        
        #endregion

        #region Public methods   
        public static void ExecuteImportTasks<T>(MqCensusSessionCore session) where T : BaseExtConnectorManager
        {
            try
            {
                if (session != null)
                {
                    // T needs a public constructor that takes only the session, as each subclass
                    // has. Otherwise the exception is logged and nothing runs.
                    T conn = Activator.CreateInstance(typeof(T), new object[]{session}) as T;
                    if (conn.Enabled)
                    {
                        // Import runs after this call whether or not the exporter was launched on
                        // this pass.
                        conn.GetDataFromSource();
                        conn.Import();
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        abstract public void Import();
        #endregion

        #region Protected methods


        protected void GetDataFromSource()
        {
            try
            {
                if (this._importRec != null && this._importRec.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.UseLocalConnector) == (int)YesNo.Values.Yes)
                {
                    MqEventLog.LogInformation("BaseExtConnectorManager.GetDataFromSource. Using local connector to retrieve data from external source.", MqEventLog.EventLogLevel.DebugDetail);
                    if (this._importRec.IsTimeToRun())
                    {
                        // FinishRun only follows a launch that did not throw, so a failed launch
                        // leaves the task due on the next pass.
                        if (this.ExportDataFromSource())
                        {
                            this._importRec.FinishRun();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        protected bool ExportDataFromSource()
        {
            try
            {
                // For SCCMConnectorManager this resolves to the data export folder, then SCCM,
                // then VNExtConnector.exe.
                String program = Path.Combine(MqUtilsNET.VIZORInstallationPaths.DataExportFolder(), this.DATA_EXPORT_FOLDER, "VNExtConnector.exe");
                VNProcess p = new VNProcess();
                p.RunCommand(program, "");
                return true;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }
        #endregion
    }
}
