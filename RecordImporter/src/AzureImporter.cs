/*
 * Imports Azure assets and users through Microsoft Graph according to stored import rules. SyncAll
 * loads the enabled rules that are due and, for each one, puts a fresh connector and asset
 * importer into the shared connector and assetImporter fields. RunSelected then reads the rule's
 * chosen entity IDs and calls the user, device or Entra device import, in that order. The user
 * import walks the rule's mapped groups, finds each Graph group by display name and hands it to a
 * group importer. Static helpers match an asset's primary user to an account, turn extension
 * attributes into notes and dump an object's properties as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using MqCenCore;
using MqUtilsNET;
using CyneZo;
using System.Threading.Tasks;
using Microsoft.Graph;
using System.Threading;

using System.Net.Http.Headers;
using Newtonsoft.Json;
using RestSharp;
using Microsoft.Identity.Client;

namespace RecordImporter
{
    public partial class AzureImporter
    {
        /// <summary>
        /// Replaced for every rule in SyncAll; RunSelected, ImportUsers and SyncGroupUsers all read
        /// it, so they depend on SyncAll having set it for the current rule.
        /// </summary>
        public AzureConnector connector;
        /// <summary>
        /// Also replaced per rule in SyncAll; RunSelected reads the current rule back from its
        /// _importRule to start the user import.
        /// </summary>
        public AzureAssetImporter assetImporter;
        /// <summary>
        /// Loaded once in the constructor and used by GetImportList and Sync; SyncAll loads its own
        /// list of enabled rules instead.
        /// </summary>
        private readonly List<ImportRule> _rules;
        private readonly MqCensusSessionCore _session;

        public AzureImporter(MqCensusSessionCore session)
        {
            _session = session;
            // Sets the protocols allowed for every ServicePointManager connection in the process,
            // not only this importer's, and replaces any earlier setting.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            _rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.Azure, session);
        }

        /// <summary>
        ///     Fetch asset import rules.
        /// </summary>
        /// <returns></returns>
        public List<ImportRule> GetImportList() => _rules;



        /// <summary>
        ///     Adds the value of each extension attribute to the asset's notes field.
        /// </summary>
        /// <param name="assetToImport"></param>
        /// <param name="extensions"></param>
        public static void ParseExtensionAttributes(AssetBase assetToImport, KeyValuePair<string, object> extensions)
        {
            try
            {
                // The pair's value is turned to text and read as a JSON object of string values;
                // if the value is null or the JSON has another shape, the call throws, the catch
                // logs it and no notes are added.
                var stringExtensions = extensions.Value.ToString();
                var convertedExtensions = JsonConvert.DeserializeObject<Dictionary<string, string>>(stringExtensions);

                // For {"a":"X","b":null} only "X" is added to Notes.
                foreach (var values in convertedExtensions)
                {
                    //iterate kvp of azure extensions from AzureAD
                    if (values.Value == null) continue;
                    var dtsValue = values.Value;
                    // Every non-null extension value goes to the Notes field; the key is
                    // not stored, so the values cannot be told apart by name.
                    assetToImport.AdditionalData.Add(Asset.DtsFields.Notes, dtsValue, "");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Medium);
            }
        }

        /// <summary>
        /// Builds "Name=value;" for every property that TypeDescriptor reports, leaving null values
        /// empty, so an object with Id 5 and a null Name gives "Id=5;Name=;". If reading any
        /// property throws, the error is logged and an empty string is returned, because str is
        /// assigned only after the loop ends.
        /// </summary>
        public static string PrintGraphData(object assetSrc)
        {
            var str = "";
            try
            {
                //Iterate all properties under Device
                var asset = new StringBuilder();
                foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(assetSrc))
                {
                    var nameOfProperty = "";
                    if (descriptor.Name != null) nameOfProperty = descriptor.Name;
                    var value = descriptor.GetValue(assetSrc);
                    var parsedAsset = nameOfProperty + "=";
                    parsedAsset += value != null ? value.ToString() : "";
                    asset.Append(parsedAsset);
                    asset.Append(";");
                }

                str = asset.ToString();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Highest);
            }

            return str;
        }

        public enum Services
        {
            Azure,
            Intune
        }

        /// <summary>
        /// Returns false only when the lookup or the assignment throws inside the try; finding no
        /// account leaves the asset unassigned and still returns true. The account collection is
        /// built before the try, so a failure there reaches the caller.
        /// </summary>
        public static bool ProcessUsers(Asset asset, MqCensusSessionCore session)
        {
            var res = true;
            // select account to be the account assigned to the asset
            UserAccount macc;
            var ua = new UserAccountCollection(session);

            try
            {
                macc = GetAccount(asset.PrimaryUser, ua);

                if (macc != null)
                {
                    asset.Assign(macc);
                }
            }
            catch (Exception e)
            {
                res = false;
                MqEventLog.LogError(e);
            }

            return res;
        }

        /// <summary>
        /// Expects connector to be set already, as SyncAll does before RunSelected; if it is null,
        /// the graph client call throws and the outer catch logs the error, so FinalizeImport is
        /// skipped.
        /// </summary>
        public void ImportUsers(ImportRule rule)
        {
            try
            {
                rule.InitializeImport();
                var logField = _session.Projects.Get(VNProject.ProjTemplate.Preferences)
                    .Fields.GetField(ConfigurationItem.DtsFields.Log);

                //CLEAN LOGGER for imports as each additional rule creates a different import log
                rule.DtsRecord.UpdateField(logField.ID, string.Empty);

                var userImpRule = new UserImportRule(_session, rule);
                rule.Logger.LogInformation("Staring User Import.");
                rule.CommitLog(1);
                // The secret is written only as asterisks, or as nothing when empty, so the log
                // never holds it.
                rule.Logger.LogInformation("Creating provider with: " + 
                                           "\nClient:" + rule.ClientID + 
                                           " \nSecret key:"+ (string.IsNullOrEmpty(rule.SecretKey) ? "" : "********") +
                                           " \n serviceURL:" + rule.ServiceURL +
                                           " \ntennantiD" + rule.TenantID, MqEventLog.EventLogLevel.Highest);

                GraphServiceClient graphSvcClient = this.connector.GetGraphClient();

                try
                {
                    // SyncGroupUsers catches its own errors, so a failing group does not stop the
                    // later ones; this catch guards the loop itself so that FinalizeImport below
                    // still runs.
                    foreach (var mappedUserGroup in rule.MappedGroups.List)
                    {
                        SyncGroupUsers(mappedUserGroup, userImpRule, graphSvcClient);
                    }

                }
                catch (Exception ex)
                {
                    MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Highest);
                }

                rule.FinalizeImport(ConfigurationItem.EImportLogType.Import);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("GetAzureUsers: " + ex);
            }
        }

        /// <summary>
        /// For each enabled rule whose scheduled task is due, runs one web API sync and then marks
        /// the task finished. Rules without a task are skipped. The sync call takes no rule data,
        /// so every due rule triggers the same call.
        /// </summary>
        public void Sync()
        {
            foreach (var rule in _rules)
            {
                if (!rule.Enabled) continue;
                var sTask = rule.GetScheduledTask();
                if (sTask == null) continue;
                if (!sTask.IsTimeToRun()) continue;
                new VIZORWebAPIClient(_session, "").syncMS(false);
                sTask.FinishRun();
            }
        }

        /// <summary>
        /// Whether every due rule ran without a failure of its Graph requests.
        /// </summary>
        public bool SyncAll()
        {
            // Starts false and turns true only once a rule list is loaded; each rule then ANDs in
            // whether its connector ended without an exception. With three due rules where the
            // second connector records an exception, the result is false; with no rules due it is
            // true. If an exception escapes, the value reached so far is returned.
            bool success = false;
            try
            {
                this._assetProject = _session.Projects.Get(VNProject.ProjTemplate.Assets);

                List<ImportRule> azureRules;

                //Instantiate collection of Azure import rules and iterate through
                azureRules = ImportRuleCollection.LoadEnabled(ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.Azure, _session);
                if (azureRules != null)
                {
                    // Keeps only the rules due now, so enabled rules that are off schedule are
                    // skipped in this pass.
                    azureRules = azureRules.Where(r => r.IsTimeToRun()).ToList();
                    success = true;

                    MqEventLog.LogInformation("MSGraphImporter.SyncAll." + azureRules.Count);
                    if (azureRules.Count > 0)
                    {
                        MqEventLog.LogInformation("MSGraphImporter.SyncAll. Will import " + azureRules.Count + " rules from Azure", MqEventLog.EventLogLevel.Highest);

                        CyneZo.Field fldEntitiesToSynchronize = _session.Projects.Get(VNProject.ProjTemplate.Preferences).Fields.GetField(ConfigurationItem.DtsFields.EntitiesToSynchronize);
                        List<int> entities;

                        foreach (var rule in azureRules)
                        {
                            // Reads the multi-choice IDs the rule selects, which RunSelected turns
                            // into import steps.
                            entities = rule.DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.EntitiesToSynchronize)
                                         .ValueIDs(fldEntitiesToSynchronize);
                            // Clears the rule's log so that each run starts fresh.
                            rule.Logger.Clear();
                            rule.Logger.LogInformation("Entities:" + entities.Count + " found", MqEventLog.EventLogLevel.Highest);
                            // A new connector and asset importer for each rule keep one rule's
                            // Exception and settings from carrying into the next.
                            this.connector = new AzureConnector(rule);
                            this.assetImporter = new AzureAssetImporter(this._assetProject, rule);

                            RunSelected(entities);
                            success &= this.connector.Exception == null;

                            rule.Logger.LogInformation("Ran:" + entities, MqEventLog.EventLogLevel.Highest);
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("SyncAll: there are no import rules to execute", MqEventLog.EventLogLevel.Highest);
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError("SynAll: " + ex, MqEventLog.EventLogLevel.Highest);
            }
            return success;
        }

        /// <summary>
        /// Runs each step whose ID is in the list in a fixed order, whatever order the IDs come in:
        /// 8 imports users, 1 imports devices and 99 imports Entra devices. So {99, 8} runs users
        /// first, then Entra devices. Unknown IDs are ignored.
        /// </summary>
        public void RunSelected(List<int> entities)
        {

            if (entities.Contains(8))
            {
                ImportUsers(this.assetImporter._importRule);
            }

            if (entities.Contains(1))
            {
                this.assetImporter.ImportDevices(this.connector);
            }

            if (entities.Contains(99))
            {
                this.assetImporter.ImportEntraDevices(this.connector);
            }
        }

        /// <summary>
        /// Tries the external ID, then email, then logon name, then any key, stopping at the first
        /// hit. Returns null when none match or when a lookup throws, after logging the error.
        /// </summary>
        private static UserAccount GetAccount(string user, UserAccountCollection uac)
        {
            UserAccount macc = null;
            try
            {
                macc = uac.FirstWithExternalID(user);

                // if no account could be found , ie orphaned account not found in uac
                if (macc == null) macc = uac.FirstWithEmail(user);

                // if no account could be found with email check the logon user
                if (macc == null) macc = uac.FirstWithLogonName(user);

                if (macc == null) macc = uac.FirstWithAnyKey(user);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return macc;
        }

        private void ImportSoftware(ImportRule importRule)
        {
            
        }

        private void SyncGroupUsers(MappedEntity mappedUserGroup, UserImportRule userImpRule, GraphServiceClient graphSvcClient)
        {
            try
            {
                userImpRule.ImpRuleDefinition.Logger.LogInformation("Synchronizing with Azure group: " + mappedUserGroup.ExternalName, MqEventLog.EventLogLevel.Highest);
                // Single quotes in the name are doubled for the OData string literal, so R'D
                // becomes 'R''D'.
                var groupPag = graphSvcClient.Groups.Request()
                .Filter($"displayName eq '{mappedUserGroup.ExternalName?.Replace("'", "''")}'")
                .GetAsync(System.Threading.CancellationToken.None);

                connector.WaitForTask(groupPag);
                // A group lookup that did not complete is dropped without any log entry.
                if (groupPag.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                {
                    IGraphServiceGroupsCollectionPage groups = groupPag.Result;
                    AzureGroupImporter azureGroupImporter = new AzureGroupImporter(userImpRule, _session, graphSvcClient, connector);

                    // When several groups share the name, only the first one returned is imported;
                    // if none is found, nothing happens.
                    if (groups.Count > 0)
                    {
                        var group = groups[0];
                        userImpRule.ImpRuleDefinition.Logger.LogInformation("Starting getting Users from group " + group.DisplayName + " at: " + DateTime.Now.ToString(), MqEventLog.EventLogLevel.Medium);

                        var usrTask = azureGroupImporter.ImportUsers(group, mappedUserGroup.InternalName);
                        connector.WaitForTask(usrTask);

                        // Any status other than completion, including a fault, is logged as a
                        // timeout warning.
                        if (usrTask.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                        {
                            userImpRule.ImpRuleDefinition.Logger.LogInformation("Finished getting Users from group " + group.DisplayName + " at: " + DateTime.Now.ToString(), MqEventLog.EventLogLevel.Medium);
                        }
                        else
                        {
                            MqEventLog.LogWarning("MSGraphImporter.GetUsers: Timeout exceeded getting Users from group " + group.DisplayName);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Medium);
            }
        }
    }
}
