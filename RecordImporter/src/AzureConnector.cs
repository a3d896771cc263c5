/*
 * Wraps a Microsoft Graph client built from an import rule's tenant, client ID and secret, and
 * offers blocking reads of the first result page for directory devices, Intune managed devices and
 * groups matched by display name. The constructor builds the client at once through
 * GetGraphClient, which caches both the credential and the client so later calls reuse them. Each
 * request starts an async Graph call, blocks in WaitForTask, and returns the page only when the
 * task ran to completion; a timeout, fault or exception yields null. Failures are logged, and the
 * public Exception field keeps the last one seen by WaitForTask or the Intune request for the
 * caller to inspect.
 */
using System;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Identity;
using Microsoft.Graph;
using MqCenCore;
using MqUtilsNET;
namespace RecordImporter
{
    public class AzureConnector
    {
        /// <summary>
        /// Waiting budget in milliseconds: 7,200,000 ms is two hours, or at most 72,000 passes of
        /// 100 ms in WaitForTask.
        /// </summary>
        public static readonly int Max_Waiting = 7200000;
        ClientSecretCredential _csc;
        GraphServiceClient _graphSvcClient;
        readonly ImportRule _rule;
        /// <summary>
        /// Set by WaitForTask and GetIntuneRequest on failure and never cleared in this class, so
        /// callers reset it before a run, as ImportDevices does.
        /// </summary>
        public Exception Exception;

        public AzureConnector(ImportRule rule)
        {
            _rule = rule;
            // In a new instance the field is always null here, so the client is built on every
            // construction; GetGraphClient also stores it in the field.
            if (_graphSvcClient == null)
            {
                _graphSvcClient = GetGraphClient();
            }
            MqEventLog.LogInformation($"Connector Created with import rule:{rule.ID}");


        }
        public IGraphServiceDevicesCollectionPage GetDevicesRequest()
        {
            IGraphServiceDevicesCollectionPage returnValue = null;
            try
            {
                var request = _graphSvcClient.Devices.Request();
                Task<IGraphServiceDevicesCollectionPage> pageTask = request.GetAsync();
                WaitForTask(pageTask);
                // A timeout leaves the task unfinished and a fault is caught inside WaitForTask,
                // so either case skips this block and the method returns null.
                if (pageTask.Status == TaskStatus.RanToCompletion)
                {
                    IGraphServiceDevicesCollectionPage azureDevices = pageTask.Result;
                    _rule.Logger.LogInformation($"Azure/Entra devices #:{azureDevices.Count}", MqEventLog.EventLogLevel.LOG_HIGH);
                    if(azureDevices !=null)
                    {
                        returnValue = azureDevices;
                    }
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.LOG_DETAILS);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the cached client when one exists; otherwise it builds one from the rule's
        /// credentials, and any error is logged and leaves the result null.
        /// </summary>
        public GraphServiceClient GetGraphClient()
        {
            if (_graphSvcClient == null)
            {
                try
                {
                    if(_csc == null)
                    {
                        MqEventLog.LogInformation($"Starting with the Tennant:{_rule.TenantID} clientID:{_rule.ClientID}");
                        ClientSecretCredential clientSecretCredential = new ClientSecretCredential(
                            _rule.TenantID,
                            _rule.ClientID,
                            _rule.SecretKey);
                        if(clientSecretCredential == null)
                        {
                            clientSecretCredential = new ClientSecretCredential(
                            _rule.TenantID,
                            _rule.ClientID,
                            _rule.SecretKey, new Azure.Identity.TokenCredentialOptions
                            {
                                AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
                            });
                            MqEventLog.LogInformation("client Secret Created token credentials", MqEventLog.EventLogLevel.LOG_DEBUG);
                        }

                        if (clientSecretCredential == null)
                        {
                            clientSecretCredential = new ClientSecretCredential(
                            _rule.TenantID,
                            _rule.ClientID,
                            _rule.SecretKey, new Azure.Identity.ClientSecretCredentialOptions
                            {
                                AuthorityHost = AzureAuthorityHosts.AzurePublicCloud
                            });
                            MqEventLog.LogInformation("client Secret Created token credentials", MqEventLog.EventLogLevel.LOG_DEBUG);
                        }
                        // The .default scope requests the application permissions already granted
                        // to the client registration, as the client-credentials flow requires.
                        var scopes = new[] { "https://graph.microsoft.com/.default" };
                        _csc = clientSecretCredential;
                        MqEventLog.LogInformation("client Secret Created", MqEventLog.EventLogLevel.LOG_DEBUG);
                        _graphSvcClient = new GraphServiceClient(clientSecretCredential, scopes);
                        _rule.Logger.LogInformation($"GraphServiceClient was created. Interval in minutes: {_rule.ScheduledTask.IntervalInMinutes}\nLastRun: {_rule.ScheduledTask.LastRun}\nGroups to synchronize: {_rule.MappedGroups.List.Count}\nImport Rule: {_rule.ID}\nNow checking if we have access to Azure...", MqEventLog.EventLogLevel.LOG_HIGH);

                    }
                    else
                    {
                        // Reached when a credential was stored but no client was, so the cached
                        // credential is reused instead of a new one being created.
                        _graphSvcClient = new GraphServiceClient(_csc);
                    }                   
                }
                catch (Exception e)
                {
                    MqEventLog.LogError(e, MqEventLog.EventLogLevel.LOG_DETAILS);
                }
            }

            return _graphSvcClient;
        }

        internal IGraphServiceGroupsCollectionPage GetGroupRequest(UserImportRule userImportRule, MappedEntity mappedUserGroup)
        {
            IGraphServiceGroupsCollectionPage returnValue = null;
            try
            {
                // Single quotes are doubled to escape them inside the OData string literal, so a
                // group named R&D's yields the filter displayName eq 'R&D''s'.
                var request = _graphSvcClient.Groups.Request().Filter("displayName eq '" + mappedUserGroup.ExternalName?.Replace("'", "''") + "'");
                Task<IGraphServiceGroupsCollectionPage> pageTask = request.GetAsync();
                WaitForTask(pageTask);
                if (pageTask.Status == TaskStatus.RanToCompletion)
                {
                    IGraphServiceGroupsCollectionPage azureGroups = pageTask.Result;
                    userImportRule.ImpRuleDefinition.Logger.LogInformation($"Azure/Entra devices #:{azureGroups.Count}", MqEventLog.EventLogLevel.LOG_HIGH);
                    if (azureGroups != null)
                    {
                        returnValue = azureGroups;
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.LOG_DETAILS);
            }
            return returnValue;
        }

        internal IDeviceManagementManagedDevicesCollectionPage GetIntuneRequest()
        {
            IDeviceManagementManagedDevicesCollectionPage returnValue = null;
            try
            {
                // Top(100) asks Graph for at most 100 managed devices in this page.
                var request = _graphSvcClient.DeviceManagement.ManagedDevices.Request().Top(100);
                Task<IDeviceManagementManagedDevicesCollectionPage> pageTask = request.GetAsync();
                WaitForTask(pageTask);
                if (pageTask.Status == TaskStatus.RanToCompletion)
                {
                    IDeviceManagementManagedDevicesCollectionPage intuneDevices = pageTask.Result;
                    _rule.Logger.LogInformation($"Intune devices #:{intuneDevices.Count}", MqEventLog.EventLogLevel.LOG_HIGH);
                    if (intuneDevices != null)
                    {
                        returnValue = intuneDevices;
                    }
                }


            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.LOG_DETAILS);
                // Stored so that ImportDevices can detect a Forbidden response after the call.
                Exception = e;
            }
            return returnValue;
        }

        public void WaitForTask(Task task)
        {
            try
            {
                int iWaitTotal = 0;
                // Nothing is returned to say whether the task finished; callers read task.Status
                // themselves afterwards.
                while (task.Status != TaskStatus.RanToCompletion)
                {
                    if(iWaitTotal < Max_Waiting)
                    {
                        // Each pass waits up to 100 ms and counts them, so the budget is
                        // Max_Waiting ms of real time. A task that ends faulted or cancelled makes
                        // Wait throw.
                        iWaitTotal += 100;
                        task.Wait(100);
                    }
                    else
                    {
                        // Budget spent: the method gives up without cancelling the task, which may
                        // keep running.
                        break;
                    }

                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError($"WaitForTask crash:{e}", MqEventLog.EventLogLevel.LOG_DETAILS);
                Exception = e;
            }
        }
    }
}
