/*
 * Imports Google users from the Directory API into the users project for one import rule, in two
 * passes: non-archived users under each mapped external OU, then each member of each mapped
 * external group, fetched one e-mail at a time. Both passes build a Users.List request with
 * GetUsersRequest and hand it to SyncUsersFromListRequest, which pages through the results and
 * passes each page to a UserImportRule whose converter is GoogleUserDataConverter. One
 * ImportProcessParameters object carries the log slot and, during a single-user sync, a temporary
 * e-mail filter. Each Sync method catches and logs its own exceptions, so a failure stops only the
 * current OU, group, user or page loop.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;
using CyneZo;

namespace RecordImporter
{
    public partial class GoogleUserImporter
    {
        private readonly MqCensusSessionCore _session;
        private readonly DirectoryService _directoryService;
        private readonly ImportRule _importRule;

        /// <summary>
        /// Log slot given to every CommitLog call here and copied into parameters.LogNumber;
        /// ImportProcess reads slot 1 as the Total_Processed field when it estimates a total.
        /// </summary>
        public const Int32 LOG_NUMBER = 1;
        public GoogleUserImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
           
            _directoryService = directoryService;
            _session = session;
            _importRule = importRule;

            // The Users-template project is opened once, at construction, so the session must be
            // usable before the importer is built.
            _usersProject = _session.OpenProject(VNProject.ProjTemplate.Users);
        }

        /// <summary>
        /// Synchronize only users that are mapped in the OUs and Groups mapping
        /// </summary>
        /// <param name="parameters"></param>
        public void Sync(ImportProcessParameters parameters)
        {
            try
            {

                MqEventLog.LogInformation("Getting users for integrationID ID:"
                        + _importRule.ID, MqEventLog.EventLogLevel.Debug);

                // With SyncUsers off, neither pass runs and only an ErrorsOnly message is logged.
                if (_importRule != null && _importRule.SyncUsers)
                {

                    // One UserImportRule, with the Google converter attached, is built here and
                    // used for every page of both passes.
                    UserImportRule userImpRule = new UserImportRule(_session, _importRule);
                    userImpRule.CustomConverter = new GoogleUserDataConverter(_session, _importRule, _directoryService);
                    //so we can sync users that were not assigned to a device
                    AddDefaultValues();

                    // This progress object is never reset, so CurrentPage keeps counting across
                    // all OUs and groups in one Sync call.
                    ProgressOfItemsProcessed progress = new ProgressOfItemsProcessed();
                    // Overwrites the caller's LogNumber; the same parameters object is later read
                    // by GetUsersRequest and temporarily changed by SyncOneUser.
                    parameters.LogNumber = LOG_NUMBER;

                    //First we will sync the users that are defined by the Organization units and child
                    // Organization units
                    SyncUsersFromOUsAndChildren(userImpRule, progress, parameters);

                    //Second, we will sync the users that are defined by Groups
                    SyncUsersFromGroups(userImpRule, progress, parameters);

                }
                else
                {
                    MqEventLog.LogInformation("Disabled in the configuration item. Skiped synchronizing users for the integration:"
                                    + _importRule.ID, MqEventLog.EventLogLevel.ErrorsOnly);
                }




            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

        }

        /// <summary>
        /// Sync users from Organization Units and child org units.
        /// </summary>
        /// <param name="userImpRule"></param>
        /// <param name="progress"></param>
        private void SyncUsersFromOUsAndChildren(UserImportRule userImpRule,
                                                    ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                // A null list skips the OU pass, and an empty list does nothing either.
                IEnumerable<string> orgUnitList = _importRule.MappedGroups.GetExternalOUs();

                if (orgUnitList != null)
                {
                    foreach (string ou in orgUnitList)
                    {
                        _importRule.Logger.LogInformation(System.DateTime.Now + ": Synchronizing all users from the OU and children OUs: "
                                    + ou, MqEventLog.EventLogLevel.ErrorsOnly);
                        SyncUsersFromOUAndChildren(userImpRule, ou, progress, parameters);
                        // Commits slot 1 after each OU, which also writes the last page's entries,
                        // since the paging loop skips its own commit when it stops.
                        _importRule.CommitLog(LOG_NUMBER);
                    }
                }

            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Syncronize users from OU and its child OUs if necessary
        /// </summary>
        /// <param name="userImpRule"></param>
        /// <param name="ou"></param>
        /// <param name="progress"></param>
        /// <param name="parameters"></param>
        private void SyncUsersFromOUAndChildren(UserImportRule userImpRule, string ou, ProgressOfItemsProcessed progress,
                                                    ImportProcessParameters parameters)
        {
            try
            {

                // A non-empty OU adds an orgUnitPath clause to the query; the 0 passed next means
                // the paging loop applies no item limit of its own.
                UsersResource.ListRequest request = GetUsersRequest(ou, parameters);

                //the rule already knows what is the max to import
                SyncUsersFromListRequest(userImpRule, request, 0, progress);

            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }

        }

        /// <summary>
        /// Sync users that are members of the mapped groups.
        /// </summary>
        /// <param name="userImpRule"></param>
        /// <param name="progress"></param>
        private void SyncUsersFromGroups(UserImportRule userImpRule,
                                                    ProgressOfItemsProcessed progress, ImportProcessParameters parameters)
        {
            try
            {
                // A null group list skips the group pass, but the "Finished importing" message
                // below is still logged.
                IEnumerable<string> groupList = _importRule.MappedGroups.GetExternalGroups();

                if (groupList != null)
                {


                    foreach (string group in groupList)
                    {
                        _importRule.Logger.LogInformation("Starting to import users from group: " +
                                                            group, MqEventLog.EventLogLevel.Debug);
                        SyncUsersFromGroup(userImpRule, group, progress, parameters);
                        _importRule.CommitLog(LOG_NUMBER);
                    }
                }
                _importRule.Logger.LogInformation(System.DateTime.Now + ": Finished importing users from Google groups.",
                                                            MqEventLog.EventLogLevel.ErrorsOnly);

            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Duplicates are removed only within this group: a user in two mapped groups is synced
        /// once for each group. Every member costs its own Users.List request through SyncOneUser.
        /// </summary>
        private void SyncUsersFromGroup(UserImportRule userImpRule, string group,
                                            ProgressOfItemsProcessed progress,
                                            ImportProcessParameters parameters)
        {
            try
            {
                GoogleGroup googleGroup = new GoogleGroup(
                                                group,
                                                _directoryService, _importRule);

                //This list would contain the e-mails of all the users updated
                //in the service
                List<string> emailsSynced = new List<string>();

                // A null member list imports nothing for this group.
                List<string> memberEmails = googleGroup.GetAllMemberUsers();
                if (memberEmails != null)
                {
                    foreach (string email in memberEmails)
                    {
                        //Only synch the the same user once
                        if (!emailsSynced.Contains(email))
                        {
                            // The e-mail is recorded only after its sync call returns; since
                            // SyncOneUser catches its own errors, a failed user is still marked as
                            // done.
                            SyncOneUser(userImpRule, email, progress, parameters);
                            emailsSynced.Add(email);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Public, so it checks SyncUsers itself; when called directly, the default Organization
        /// value and the LogNumber that Sync sets are not applied.
        /// </summary>
        public void SyncOneUser(UserImportRule userImpRule, string userEmail, ProgressOfItemsProcessed progress,
                                                    ImportProcessParameters parameters)
        {
            try
            {
                if (_importRule != null && _importRule.SyncUsers)
                {

                    MqEventLog.LogInformation("Getting user " + userEmail
                         + " from the integrationID ID:" + _importRule.ID, MqEventLog.EventLogLevel.Debug);
                    // Keeps the caller's ImportItemOnly so it can be restored after this user's
                    // request has run.
                    string bakItemOnly = parameters.ImportItemOnly;
                    parameters.ImportItemOnly = userEmail;
                    // An empty OU drops the orgUnitPath clause, so the search covers the whole
                    // tenant.
                    UsersResource.ListRequest request = GetUsersRequest("", parameters);

                    SyncUsersFromListRequest(userImpRule, request, 0, progress);
                    // Restores the saved value so later requests built from the same parameters
                    // are not narrowed to this e-mail.
                    parameters.ImportItemOnly = bakItemOnly;
                }
                else
                {
                    MqEventLog.LogInformation("Disabled in the configuration item. Skiped synchronizing users for the integration:"
                                    + _importRule.ID, MqEventLog.EventLogLevel.ErrorsOnly);
                }
            }
            catch (System.Exception  e)
            {
                MqEventLog.LogError(e);
            }

        }

        ///  <summary>
        ///  This functions sych users returned by the passed request, page by page.
        ///  We will call this function to synch users by OUs, by groups 
        ///  and for single users.
        ///  </summary>
        /// <param name="userImpRule"></param>
        /// <param name="request"></param>
        /// <param name="maxToProcess">if zero or -1, the process is forced to continue until finishing with all the records in the end point. 
        /// Otherwise the process stops once the number of processed users reaches the max.</param>
        /// <param name="progress"></param>
        private void SyncUsersFromListRequest(UserImportRule userImpRule, UsersResource.ListRequest request,
                                                int maxToProcess, ProgressOfItemsProcessed progress)
        {
            try
            {
                // The first page is fetched with an empty page token; a null result skips the loop
                // entirely.
                Users usersPage = GoogleConnector.ExecuteRequest(request, _importRule, "");


                //This triggers the processing
                while (usersPage != null)
                {
                    IList<User> usersList = usersPage.UsersValue;

                    // Matches the 100 set as MaxResults in GetUsersRequest.
                    progress.PageSize = 100;
                    // This returns false only when a positive limit has been reached; a null users
                    // list returns true, so paging goes on.
                    if (!SyncUsersList_OnePage(userImpRule, usersList, maxToProcess, progress))
                    {
                        break;
                    }
                    else
                    {

                        // A non-empty NextPageToken means Google has more results; the token is
                        // stored on the same request object before it runs again, and that is what
                        // moves the query to the next page.
                        if (!string.IsNullOrEmpty(usersPage.NextPageToken))
                        {
                            _importRule.Logger.LogInformation(System.DateTime.Now + ": Finish synchronizing page "
                                + progress.CurrentPage.ToString() + ". There are more users to sync.",
                                MqEventLog.EventLogLevel.ErrorsOnly);

                            request.PageToken = usersPage.NextPageToken;
                            // If this fetch returns null, the loop ends after the commit below.
                            usersPage = GoogleConnector.ExecuteRequest(request, _importRule, request.PageToken);
                        }
                        else
                        {
                            _importRule.Logger.LogInformation(
                                System.DateTime.Now + ": Finish synchronizing page "
                                + progress.CurrentPage.ToString() + ". No more users", MqEventLog.EventLogLevel.ErrorsOnly);
                            usersPage = null;
                            break;
                        }
                    }
                    // Reached only when another page was fetched; both break paths skip it and
                    // leave the final commit to the caller.
                    _importRule.CommitLog(LOG_NUMBER);
                }


            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Returns whether paging should continue. The flag starts true and is changed only by the
        /// limit check, so a null list or an exception still returns true.
        /// </summary>
        private bool SyncUsersList_OnePage(UserImportRule userImpRule, IList<User> usersList, int maxToProcess,
                            ProgressOfItemsProcessed progress)
        {
            bool shouldContinue = true;
            try
            {

                if (usersList != null)
                {

                    // Commits the pending log before SyncPage adds this page's entries.
                    _importRule.CommitLog(LOG_NUMBER);

                    // The whole page goes to the rule, which converts and saves the users through
                    // the attached Google converter.
                    userImpRule.SyncPage(usersList, null);

                    progress.CurrentPage++;
                    // The total is taken from the rule's running count, not counted here, so it
                    // can include users from earlier OUs and groups in the same run.
                    progress.TotalProcessed = _importRule.TotalProcessed;
                    // For example, with maxToProcess 250, paging stops once the rule's total
                    // reaches 250 or more, such as 300 after three pages. With 0 or -1 the second
                    // test fails and paging never stops here. Both callers in this file pass 0.
                    if (_importRule.TotalProcessed >= maxToProcess && maxToProcess > 0)
                    {
                        _importRule.Logger.LogInformation("Exiting the import because there's a limit of " + maxToProcess,
                                    MqEventLog.EventLogLevel.ErrorsOnly);
                        shouldContinue = false;
                    }
                }
                else
                {
                    MqEventLog.LogInformation("No users list to sync.", MqEventLog.EventLogLevel.Debug);
                }

            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }
            return shouldContinue;
        }
        /// <summary>
        /// Only when the rule has an Organization, its ID is registered as the default value for
        /// the Organization field of imported users.
        /// </summary>
        public void AddDefaultValues()
        {
            if (_importRule.Organization != null)
            {
                _importRule.AddDefaultValue(UserAccount.DtsFields.Organization,
                                            _importRule.Organization.ID.ToString());

                MqEventLog.LogInformation("The default Organization for the import "
                                                    + _importRule.ID + " is:" + _importRule.Organization.ID,
                                                    MqEventLog.EventLogLevel.Debug);
            }

        }

        /// <summary>
        /// Build the Google users list request
        /// </summary>
        /// <param name="forOrgUnit">Organization unit to filter on, if any</param>
        /// <param name="parameters"></param>
        private UsersResource.ListRequest GetUsersRequest(string forOrgUnit, ImportProcessParameters parameters)
        {

            // Stays null if Users.List() throws. An exception later in the try block returns a
            // partly configured request, and the error is only logged.
            UsersResource.ListRequest request = null;
            string filter = string.Empty;

            string messageTextForTranscript = DateTime.Now.ToString() + ": Querying users from the Google tenant:"
                                    + _importRule.TenantID;
            try
            {
                request = _directoryService.Users.List();
                // AdminView with Full projection asks for the complete admin view of each user,
                // sorted by given name in pages of 100.
                request.ViewType = UsersResource.ListRequest.ViewTypeEnum.AdminView;
                request.Customer = _importRule.TenantID;
                request.MaxResults = 100;
                request.OrderBy = UsersResource.ListRequest.OrderByEnum.GivenName;
                request.Projection = UsersResource.ListRequest.ProjectionEnum.Full;

                // The rule record's configured Filter comes first; the trailing space separates it
                // from the isArchived clause added next.
                filter = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Filter);
                if (!string.IsNullOrEmpty(filter))
                {
                    filter = filter + " ";
                }
                //by default, we will filter out inactive
                filter += "isArchived=false";
                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // TrimEnd removes every trailing slash: "/Sales/" becomes "/Sales", and "/"
                    // becomes an empty string.
                    forOrgUnit = forOrgUnit.TrimEnd('/');
                    filter = filter + " orgUnitPath=" + VNString.SurroundSingleQuote(forOrgUnit);
                }

                if(!string.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    // The e-mail is appended without quotes.
                    filter = filter + " email=" + parameters.ImportItemOnly;
                }

                // Clauses are joined with spaces. For example, a configured filter "isAdmin=true"
                // with OU "/Sales/" gives "isAdmin=true isArchived=false orgUnitPath=" followed by
                // "/Sales" as wrapped by SurroundSingleQuote.
                request.Query = filter;

                messageTextForTranscript = messageTextForTranscript + ", With the query for Google: '" + filter +
                                "'  (Times are UTC). Other filters might be applied after on the BRAVOVIO side.";

                // Logged at ErrorsOnly level, so the rule's transcript always shows the exact
                // query sent.
                _importRule.Logger.LogInformation(messageTextForTranscript,
                                MqEventLog.EventLogLevel.ErrorsOnly);



            }

            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
            }


            // May be null when building failed; callers pass it to GoogleConnector.ExecuteRequest
            // without checking.
            return request;
        }
    }


}
