/*
 * Imports JAMF computers and mobile devices into an asset project under one import rule. Each
 * import method logs a start entry, fetches the whole collection from the provider, and builds a
 * converter and parameters with a log header. It then hands the collection to
 * ImportProcess.Import, which does the paging, limits, resume points and log commits. The two
 * methods share the session, the rule and the rule's logger. Exceptions are logged and not
 * rethrown, so callers get no failure signal.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using CyneZo;

namespace RecordImporter
{
    partial class JAMFAssetImporter
    {
        #region Private Data Members
        private readonly MqCensusSessionCore _session;
        private readonly ImportRule _importRule;
        #endregion
        #region Constructors
        public JAMFAssetImporter(VNProject assetProject, ImportRule rule)
        {
            _assetProject = assetProject;
            // The session is read from the asset project, so a null project throws here.
            _session = _assetProject.Session;
            _importRule = rule;

            // A throwaway rule whose only use is clearing its logger; _importRule's own logger is
            // left as it was.
            new ImportRule(_session).Logger.Clear();
        }
        #endregion

        #region Computers
        internal void ImportComputers(JAMFProvider provider)
        {
            _importRule.Logger.LogInformation("Started", MqEventLog.EventLogLevel.ErrorsOnly);

            try
            {

                JAMFComputers jamfComputers = provider.GetComputers(_importRule);
                // A null collection skips the import after the "Started" entry, with no further
                // log entry.
                if (jamfComputers != null)
                {

                    JAMFComputer jamfComputer = new JAMFComputer(_assetProject, _importRule);
                    ImportProcessParameters parameters = new ImportProcessParameters()
                    {
                        FirstLogHeader = "Computers JAMF: "
                    };

                    // A new ImportProcess is built for each call, so its progress counters and
                    // profiler start fresh for every import.
                    ImportProcess<JAMFComputer, AssetBase, JAMFComputers> imp = new ImportProcess<JAMFComputer, AssetBase, JAMFComputers>(_assetProject, _importRule, parameters);
                    // The collection is both the source and the paging state, so the converter
                    // moves through it through the ref parameter.
                    imp.Import(jamfComputers, ref jamfComputers, jamfComputer, null);
                }

            }
            catch (Exception e)
            {
                // Errors go to MqEventLog, not to the rule's Logger, so they do not appear in the
                // rule's own log entries.
                MqEventLog.LogError("ImportComputers Error: " + e, MqEventLog.EventLogLevel.ErrorsOnly);
            }

        }
        #endregion
        #region Devices
        internal void ImportDevices(JAMFProvider provider)
        {
            _importRule.Logger.LogInformation("Started", MqEventLog.EventLogLevel.ErrorsOnly);

            try
            {

                JAMFDevices jamfDevices = provider.GetDevices(_importRule);
                if (jamfDevices != null)
                {

                    JAMFDevice  jamfDevice = new JAMFDevice(_assetProject, _importRule);
                    ImportProcessParameters parameters = new ImportProcessParameters()
                    {
                        FirstLogHeader = "Devices JAMF: "
                    };

                    ImportProcess<JAMFDevice, AssetBase, JAMFDevices> imp = new ImportProcess<JAMFDevice, AssetBase, JAMFDevices>(_assetProject, _importRule, parameters);
                    // Devices share the rule and its log number with computers. Both use the
                    // default log and counter fields.
                    imp.Import(jamfDevices, ref jamfDevices, jamfDevice, null);
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError("ImportDevices Error: " + e, MqEventLog.EventLogLevel.ErrorsOnly);
            }
        }
        #endregion
    }

}
