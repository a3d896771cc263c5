/*
 * Imports the members of one Azure AD group through Microsoft Graph, one page at a time.
 * ImportUsers requests the group's first member page and waits on it through the connector. For
 * each non-empty page it installs a new AzureUserDataConverter bound to the group on the import
 * rule, then hands the page to SyncPage together with the one internal group name. Paging stops on
 * an empty page, when there is no next-page link, when a next-page request does not run to
 * completion, or when AfterPageImport returns false. Any exception is logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using MqUtilsNET;
using Microsoft.Graph;
using MqCenCore;

namespace RecordImporter
{
    /// <summary>
    /// None of the injected collaborators are checked for null, so a null argument surfaces as an
    /// exception inside ImportUsers, where it is logged rather than thrown.
    /// </summary>
    internal class AzureGroupImporter
    {
        private readonly MqCensusSessionCore _session;
        private UserImportRule _importUserRule;
        private GraphServiceClient _graphSvcClient;
        private AzureConnector _connector;

        public AzureGroupImporter(UserImportRule importUserRule, MqCensusSessionCore session, GraphServiceClient graphServiceClient, AzureConnector connector)
        {
            _session = session;
            _importUserRule = importUserRule;
            _graphSvcClient = graphServiceClient;
            _connector = connector;
        }
        /// <summary>
        /// In AzureAD, users are assigned to groups and each group is iterated to get employees.
        /// The group parameter is the AzureAD Group.
        /// The addToInternalGroup is the Employee Group that users will also be assigned.
        /// </summary>
        /// <returns></returns>
        public async Task ImportUsers(Group group, string addToInternalGroup)
        {
            // The method contains no await, so every wait happens on the calling thread and the
            // returned task is already complete when the call returns.
            try
            {
                Task<IGroupMembersCollectionWithReferencesPage> membersTask = null;
                _importUserRule.ImpRuleDefinition.Logger.LogInformation("Getting Users from group "+ group.DisplayName, MqEventLog.EventLogLevel.Verbose);
                _importUserRule.ImpRuleDefinition.GetExternalFieldNamesList();
                membersTask = _graphSvcClient.Groups[group.Id].Members.Request().GetAsync();
                _connector.WaitForTask(membersTask);
                // A first page that faulted or did not finish is only logged below, and nothing is
                // imported.
                if (membersTask.Status == TaskStatus.RanToCompletion)
                {
                    var dObjects = membersTask.Result;
                    while (dObjects != null) //iterate through pages
                    {
                        _importUserRule.ImpRuleDefinition.Logger.LogInformation("There are " + dObjects.Count+ " to import from group: '"+group.DisplayName+"'", MqEventLog.EventLogLevel.Info);
                        string strPrint = AzureImporter.PrintGraphData(dObjects);
                        _importUserRule.ImpRuleDefinition.Logger.LogInformation("groups data:" + strPrint, MqEventLog.EventLogLevel.Verbose);

                        // An empty page ends the import even if Graph reports a next page.
                        if (dObjects.Count == 0)
                        {
                            break;
                        }
                        IList<DirectoryObject> members = dObjects;
                        // A new converter is created for every page, so each one starts with no
                        // cached required-field list; it is assigned before SyncPage is called for
                        // this page.
                        _importUserRule.CustomConverter = new AzureUserDataConverter(_session, _graphSvcClient, _importUserRule.ImpRuleDefinition, group);

                        // The internal group is passed as a one-element array alongside the page's
                        // members.
                        _importUserRule.SyncPage(members,new[]{ addToInternalGroup });
                        // moreToImport stays false when the next-page request does not run to
                        // completion, so the import stops after the page just synced.
                        bool moreToImport = false;
                        if (dObjects.NextPageRequest!=null)
                        {
                            _importUserRule.ImpRuleDefinition.Logger.LogInformation("There are more users to import from " + group.DisplayName, MqEventLog.EventLogLevel.Info);
                            var nextPageTask = dObjects.NextPageRequest.GetAsync();
                            _connector.WaitForTask(nextPageTask);
                            if (nextPageTask.Status == TaskStatus.RanToCompletion)
                            {
                                dObjects = nextPageTask.Result;
                                moreToImport = true;
                            }
                        }
                        else
                        {
                            moreToImport = false;
                        }
                        // AfterPageImport returns true, so only moreToImport decides whether the
                        // loop goes on.
                        bool blnContinue = AfterPageImport();

                        if (!moreToImport || !blnContinue)
                        {
                            break;
                        }
                    }
                }
                else
                {
                    MqEventLog.LogError("ImportUsers. UsersTask did not run to completion.");
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, MqEventLog.EventLogLevel.Normal);
            }
        }

        /// <summary>
        /// Hook called after every synced page; returning false would stop paging after the current
        /// page.
        /// </summary>
        private bool AfterPageImport()
        {
            return true;
        }
    }
}
