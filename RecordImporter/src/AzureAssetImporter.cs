/*
 * Pulls devices from Microsoft Graph through an AzureConnector into the asset project: Intune
 * managed devices in one method and Entra directory devices in the other. Each method asks the
 * connector for one page and, only when a page comes back, builds the matching converter and an
 * ImportProcess typed by Graph item, AssetBase and page type, then runs it. Exceptions in either
 * method are logged, not rethrown.
 */
using System;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
namespace RecordImporter
{
    public partial class AzureAssetImporter
    {
        public readonly ImportRule _importRule;
        private readonly MqCensusSessionCore _session;

        public AzureAssetImporter(VNProject assetProject, ImportRule importRule)
        {
            _assetProject = assetProject;
            _session = _assetProject.Session;
            _importRule = importRule;
            new ImportRule(_session).Logger.Clear();
        }

        public void ImportDevices(AzureConnector connector)
        {
            // Cleared first because the connector keeps the last failure from GetIntuneRequest or
            // WaitForTask; without this, a Forbidden error from an earlier run would raise the
            // permissions message again.
            connector.Exception = null;
            _importRule.Logger.LogInformation("MSGraphImporter.GetIntuneDevices Started", MqEventLog.EventLogLevel.LOG_DETAILS);
            try
            {
                var managedDevices =
                    connector
                        .GetIntuneRequest();
                if (managedDevices != null)
                {
                    AzureIntuneDevice azureIntuneDevice =
                        new AzureIntuneDevice(_assetProject, _importRule, connector);
                    ImportProcessParameters importProcessParameters = new ImportProcessParameters
                        () { LogNumber = 2, FirstLogHeader = $" Intune devices" };
                    var importProcess =
                        new ImportProcess<ManagedDevice, AssetBase, IDeviceManagementManagedDevicesCollectionPage>(
                            _assetProject,
                            _importRule,
                            importProcessParameters);
                    // The page goes in both by value and by reference, so Import may replace the
                    // caller's page variable.
                    importProcess.Import(managedDevices, ref managedDevices, azureIntuneDevice);
                }
                // A null page alone does not say why the request failed, so the inner exception's
                // message is checked for Forbidden and a missing Graph permission gets an urgent
                // log entry.
                if (connector.Exception != null && connector.Exception.InnerException.Message.Contains("Forbidden"))
                {
                    MqEventLog.LogError("Not Enough Permissions For intune.", MqEventLog.EventLogLevel.LOG_URGENT);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError($"ImportDevices Error: {e}", MqEventLog.EventLogLevel.LOG_DETAILS);
           }
        }

        public void ImportEntraDevices(AzureConnector connector)
        {
            try
            {
                var devices =
                    connector
                        .GetDevicesRequest();
                if (devices != null)
                {
                    AzureDevice azureDevice =
                        new AzureDevice(_assetProject, _importRule);
                    ImportProcessParameters importProcessParameters = new ImportProcessParameters
                        () { LogNumber = 2, FirstLogHeader = "Devices Azure: " };
                    var importProcess =
                        new ImportProcess<Device, AssetBase, IGraphServiceDevicesCollectionPage>(_assetProject,
                            _importRule,
                            importProcessParameters);
                    importProcess.Import(devices, ref devices, azureDevice);
                }
            }
            catch (Exception e)
            {
                // Unlike ImportDevices, this method neither resets nor reads connector.Exception.
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.LOG_DETAILS);
            }
        }
    }
}
