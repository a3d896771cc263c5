/*
 * Wraps a Google Directory service for one import rule. It builds paged Chrome OS device list
 * requests whose query combines the rule's own filter with an import time window. It also counts
 * devices per org unit, suspends users, resolves org unit IDs and child paths, and links the rule
 * to a local organization record that it finds or creates from the Google customer. Static helpers
 * run any Directory request with linearly growing waits between retries, and check recent sync
 * health across every enabled Google integration. Most methods catch and log their own exceptions
 * and return a default (false, zero, null or the input value) instead of throwing.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Requests;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RecordImporter
{
    /// <summary>
    /// Handles the connections to the Google API to get devices, users and groups
    /// </summary>
    public class GoogleConnector
    {
        /// <summary>
        /// Retry budget for ExecuteRequest. The wait before retry n is DEFAULT_INITIAL_WAIT times
        /// n, so with these defaults the 20 waits run 2, 4, ... 40 seconds, 420 seconds in all,
        /// before the request is given up.
        /// </summary>
        public const int DEFAULT_MAX_RETRIES = 20;
        public const int DEFAULT_INITIAL_WAIT = 2000; // in milliseconds

        /// <summary>
        /// Set only in the constructor. importRule must not be null, because its Session is read
        /// there at once and kept in _session for organization and location lookups.
        /// </summary>
        private ImportRule _importRule = null;
        private DirectoryService _directoryService = null;
        MqCensusSessionCore _session = null;

        public GoogleConnector(ImportRule importRule, DirectoryService directoryService)
        {
            _importRule = importRule;
            _directoryService = directoryService;
            _session = _importRule.Session;
        }

        /// <summary>
        /// Convenience overload that uses a fresh ImportProcessParameters and includes child OUs,
        /// so the query gets whatever time window a new parameters object carries.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit = "", ChromeosdevicesResource.ListRequest.ProjectionEnum projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL)
        {
            ImportProcessParameters parameters = new ImportProcessParameters();

            return GetDevicesRequest(forOrgUnit, projection, parameters, true);
        }
        /// <summary>
        /// Builds the devices list request for the rule's tenant but does not execute it: 100
        /// devices per page, sorted by serial number ascending. The caller pages through it by
        /// setting PageToken on the returned object. Writes a description of the request to the
        /// rule's logger as a side effect.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum projection,
                                                                        ImportProcessParameters parameters, bool includeChildrenOUs)
        {
            // Timestamps are sent to Google in UTC in this format, with no fractional seconds and
            // no zone suffix.
            string format = "yyyy-MM-dd'T'HH:mm:ss";

            var request = _directoryService.Chromeosdevices.List(_importRule.TenantID);
            request.MaxResults = 100;

            if (!string.IsNullOrWhiteSpace(forOrgUnit))
            {
                // Leading and trailing slashes are removed, so '/Sales/East/' becomes
                // 'Sales/East'. The child-OU flag is only applied when an OU is given, and the
                // trimmed value is also what the log below shows.
                forOrgUnit = forOrgUnit.Trim(new char[] { '/' });
                request.OrgUnitPath = forOrgUnit;
                request.IncludeChildOrgunits = includeChildrenOUs;
            }

            // Sorting by serial number gives a stable page order while the caller follows page
            // tokens.
            request.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber; 
            request.Projection = projection;
            request.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;

            //Query:
            if (parameters.ImportFromTS == DateTime.MaxValue)
            {
                // MaxValue is read as "no lower bound" and replaced by MinValue, so an open range
                // starts at the earliest time. This writes into the caller's parameters object,
                // and the caller sees the change afterwards.
                parameters.ImportFromTS = DateTime.MinValue;
            }

            // The rule's second source filter is the base query. The added spaces keep it apart
            // from the clause appended next, which itself starts with a space.
            string query = _importRule.Source_Filter_2;
            if (!string.IsNullOrEmpty(query))
            {
                query += "  ";
            }

            // Exactly one clause is appended, chosen in this order: registration time from
            // ImportFromTS onward when only new entities are wanted, else a single device by id,
            // else last sync time from ImportFromTS. An open-ended sync window gives
            // 'sync:<from>..' and a bounded one gives 'sync:<from>..<until>'.
            if (parameters.QueryNewEntitiesOnly)
            {
                query += " register:" + parameters.ImportFromTS.ToUniversalTime().ToString(format) + "..";
            }
            else if(!string.IsNullOrEmpty(parameters.ImportItemOnly))
            {
                query += " id:" + parameters.ImportItemOnly;
            }
            else
            {
                query += " sync:" + parameters.ImportFromTS.ToUniversalTime().ToString(format) + "..";

                // MaxValue means no upper bound, so nothing follows the two dots.
                if (parameters.ImportUntilTS != DateTime.MaxValue)
                {
                    query += parameters.ImportUntilTS.ToUniversalTime().ToString(format);
                }
            }
            request.Query = query;

            //Logging:

            string logStr = "\n" + DateTime.Now + ": Querying devices from Google";
            if (!string.IsNullOrEmpty(forOrgUnit))
            {
                if (includeChildrenOUs)
                {
                    logStr += ", inside the OU:'" + forOrgUnit + "' and all its children OUs,";
                }
                else
                {
                    logStr = "\tOU:'" + forOrgUnit + "' (not including children OUs)";
                }
                
            }
            else
            {
                logStr += " from the root / and all children OUs,";
            }

            if (string.IsNullOrEmpty(query))
            {
                logStr += " with NO additional filter/query for Google (all devices)";
            }
            else
            {
                logStr += "\t\t[filter: '" + query + "'  (Times are UTC) ]";
            }

            // A request for one OU without its children is logged at the more-verbose level so
            // these per-OU lines can be filtered out. Every other request gets a note that more
            // filtering may follow after download, and is logged at the normal level.
            if (!string.IsNullOrEmpty(forOrgUnit) && !includeChildrenOUs)
            {
                //log this request with a more specific log level so it can be logged separately.
                _importRule.Logger.LogInformation(logStr, MqEventLog.EventLogLevel.MoreDetailOrMoreVerbose);
            }
            else
            {
                logStr += ". Other filters might be applied after on the BRAVOVIO side.";
                _importRule.Logger.LogInformation(logStr);
            }


            return request;
        }
        
        /// <summary>
        /// Counts devices in each org unit listed in the rule's first source filter and logs one
        /// total per OU. The returned value is read from the rule's TotalProcessed after the loop,
        /// not summed from the per-OU counts. 0 is returned when an exception escapes.
        /// </summary>
        public int CountDevices()
        {            
            int count = 0;
            try
            {
                if (_importRule != null && _directoryService != null)
                {
                    //Multi-OU Format office location, we have to take in consideration each OU separately:
                    var vals = new MultiChoiceValues(_importRule.Source_Filter_1);
                    _importRule.Logger.LogInformation("Counting the number of devices per Org Unit for tenant:" + _importRule.TenantID
                                                        + ". Number of OUs: " + vals.Values.Count);
                    _importRule.CommitLog();

                    foreach (string orgUnit in vals.Values) { 
                        CountDevicesInOU(_importRule, orgUnit, _directoryService);
                    }
                    _importRule.Logger.LogInformation("Finished counting devices per Org Unit");                    
                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null");
                }

                count = _importRule.TotalProcessed;
                _importRule.CommitLog();
            }
            catch (System.Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return count;            
        }
        /// <summary>
        /// Pages through one OU, children included, with the BASIC projection and 100 devices per
        /// page, adding up each page's size. Pages are fetched with Execute directly, so nothing is
        /// retried. An error is logged and ends the count for this OU only, and no total line is
        /// written for it.
        /// </summary>
        private void CountDevicesInOU(ImportRule importRule, string orgUnit, DirectoryService directoryService)
        {
            try
            {
                if (directoryService != null)
                {
                    //Using a loop instead of passing a 0 to maxResults so we could track progress as we go.
                    ProgressOfItemsProcessed progressTracker = new ProgressOfItemsProcessed
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = 100,
                        TotalProcessed = 0
                    };

                    // The two-argument overload is used, so the count follows the rule's
                    // Source_Filter_2 and a default parameters time window, not only the OU.
                    var request = GetDevicesRequest(orgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC);

                    ChromeOsDevices requestResponse = request.Execute();
                    IList<ChromeOsDevice> list = requestResponse.Chromeosdevices;

                    // The loop ends when a response has no device list or no next page token. Each
                    // token triggers one more Execute on the same request object.
                    while (list != null)
                    {
                        progressTracker.TotalProcessed += list.Count;

                        //set the "next page" to the token of this current request
                        if (!string.IsNullOrEmpty(requestResponse.NextPageToken))
                        {
                            request.PageToken = requestResponse.NextPageToken;
                            requestResponse = request.Execute();
                            list = requestResponse.Chromeosdevices;
                        }
                        else
                        {
                            list = null;
                        }
                    }
                    string str = "The number of devices in Org Unit :" + orgUnit + " is: " + progressTracker.TotalProcessed;
                    importRule.Logger.LogInformation(str);                    
                    importRule.CommitLog();
                }                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }



        //Error handling: https://developers.google.com/admin-sdk/directory/v1/guides/handle-errors

        /* Errors
        492    Internal Error    Invalid response. Retry request with exponential backoff.
        500	Backend Error	Backend error. Retry request with exponential backoff.     
        */
        private static bool HandleException(Exception e)
        {
            // Logic to make sure this is a retriable error:
            bool isRetriable = false;

            // Whether to retry is decided by text: the lower-cased message plus the Reason of each
            // error Google lists. Only 'internalservererror' or 'ratelimitexceeded' somewhere in
            // that text makes the error retriable; any other exception is not.
            string errorMsg = e.Message.ToLower();
            // Google gives the reason of an error in its Errors, not in the message.
            var googleError = (e as Google.GoogleApiException)?.Error;
            if (googleError?.Errors != null) errorMsg += " " + string.Join(" ", googleError.Errors.Select(x => x.Reason)).ToLower();
            if (errorMsg.Contains("internalservererror") || errorMsg.Contains("ratelimitexceeded"))
            {
                isRetriable = true;
            }
            return isRetriable;
        }
        /// <summary>
        /// Runs the request with the default retry budget. pageToken is used only in the log line,
        /// and the caller must already have set it on the request.
        /// </summary>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request, ImportRule importRule, string pageToken)
        {
            return ExecuteRequest<TResponse>(request, DEFAULT_MAX_RETRIES, DEFAULT_INITIAL_WAIT, importRule, pageToken);
        }
        /// <summary>
        /// Executes the request, retrying only errors that HandleException accepts, and blocks the
        /// thread between tries. Returns default(TResponse) when retries run out (not logged), when
        /// a non-retriable error occurs (logged), or when maxRetries is zero or less.
        /// </summary>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request, int maxRetries
                                                        , int initialWaitBeforeRetry, ImportRule importRule, string pageToken)
        {
            int retryCount = 0;
            TResponse response = default(TResponse);

            while (retryCount < maxRetries)
            {
                try
                {
                    MqEventLog.LogInformation("Sending request to Google method:" + request.MethodName 
                                                                        + ", Int ID:" + importRule.ID 
                                                                        + ", " + VNString.JSON_Serialize(request.RestPath)
                                                                        + ", Page Token:" + pageToken
                                                 , MqEventLog.EventLogLevel.MoreDetailOrMoreVerbose);
                    response = request.Execute();
                    break;
                }
                catch (Exception e)
                {
                    if (HandleException(e))
                    {
                        retryCount++;
                        // The wait grows linearly, not exponentially. With the defaults, the first
                        // failure waits 2000 ms and the third waits 6000 ms.
                        System.Threading.Thread.Sleep(initialWaitBeforeRetry * retryCount);
                        continue;
                    }
                    // A non-retriable error is logged once, and the loop stops with the default
                    // response.
                    MqEventLog.LogError(e);

                    break;
                }
            }
            return response;
        }
        
        /// <summary>
        /// Runs the health check across the Google integrations. When any check fails, it sends a
        /// system notification that includes the analysis log. The log is not returned, and any
        /// exception is logged rather than thrown.
        /// </summary>
        public static void CheckAssetSyncIsHealthy(MqCensusSessionCore session)
        {
            try
            {
                SystemNotificationSender sender = new SystemNotificationSender(session);

                string log = "";
                
                if (!AssetSyncIsHealthy(session, ref log))
                {
                    sender.Send("Google Asset Sync May not be Active", "Please verify the synchronization of Google assets is functioning correctly in the computer:\n<Local Computer Info>" + log + "\nPlease attend.");
                }

            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// foundProblem is set to true on a problem, and the method returns its negation. One
        /// failed check on any enabled integration makes the whole result false. An exception
        /// returns whatever had been found so far.
        /// </summary>
        private static bool AssetSyncIsHealthy(MqCensusSessionCore session, ref string log)
        {
            bool foundProblem = false;

            log = "\nAnalyzing the Google integrations...";
            try
            {
                // Assets imported from Google live in the Chrome device project. It is fetched
                // once and used for every integration's counts.
                var assetsProject = session.Projects.Get(VNProject.ProjTemplate.ChromeDevice);
                var ids = session.ConfigurationItems.GetGoogleIntegrationIDs();
                foreach (var id in ids)
                {
                    var ir = ImportRuleCollection.Get(id, session);

                    // Integrations that are missing or disabled are skipped, so they can never
                    // make the result false.
                    if (ir != null && ir.Enabled)
                    {
                        log += "\nThe last time the integration ran was " + ir.ScheduledTask.LastRun;
                        // TimeSpan.Days counts whole days only, so a last run 4 days and 23 hours
                        // ago passes while 5 days fails. A stale integration skips all the count
                        // checks below.
                        if ((DateTime.Now - ir.ScheduledTask.LastRun).Days > 4) {
                            log += "... NOT OK";
                            foundProblem = true;
                        }
                        else
                        {
                            log += "...OK";

                            //Validate that the imported items in workspace/google matches the total effectively processed in assets

                            int totalProcessed = ir.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2);
                            log += "\nTotal processed last time (Configuration Item):" + totalProcessed;

                            // Added plus synchronized is the number the last run reports as
                            // actually written into assets, as opposed to merely processed.
                            int totalImportedEffectively = ir.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added2)
                                                            + ir.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized2);
                            log += "\nTotal added or synchronized last time (Configuration Item):" + totalImportedEffectively;


                            // The window starts at midnight four days ago, matching the staleness
                            // threshold above.
                            var dateFrom = DateTime.Today.AddDays(-4);
                            int totalImportedInVZRecently = ir.CountImportedSince_Assets(assetsProject, dateFrom);
                            log += "\nTotal imported in the assets project since " + dateFrom + ":" + totalImportedInVZRecently;

                            int percentageVSImported = 0;
                            if (totalImportedEffectively > 0)
                            {
                                // The relative gap between what the last run reported and what the
                                // assets project shows since dateFrom, in whole percent by integer
                                // division. For example, 200 reported and 185 found gives
                                // 15*100/200 = 7, under 10 and OK. 180 found gives exactly 10,
                                // which is flagged. With nothing reported, the gap stays 0 and
                                // this check passes.
                                percentageVSImported = Math.Abs((totalImportedEffectively - totalImportedInVZRecently) * 100 / totalImportedEffectively);
                            }

                            if (percentageVSImported < 10)
                            {
                                log += "\nThe total imported/synchronized recently in Assets matches the registered in the Configuration Item...OK";
                            }
                            else
                            {
                                log += "\nThe total imported/synchronized recently in Assets is not close to the registered imported in the Configuration Item...Not necessarily a problem.";
                                foundProblem = true;
                            }


                            // Counts the active assets whose integration source is this rule, that
                            // is, everything this integration currently owns in the project.
                            ConditionExpressionCollection conds = new ConditionExpressionCollection();
                            conds.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.IntegrationSource), ir.ID);
                            conds.AndEquals(assetsProject.Fields.GetField(Asset.DtsFields.State), (int)VZStatus.Active);

                            int totalActiveInVZFromThisIntegration = assetsProject.Records.GetCount(conds);

                            log += "\nTotal active in the assets project from this source:" + totalActiveInVZFromThisIntegration;

                            int percentageFromGoogleVSTotal = 0;
                            if (totalImportedEffectively > 0 && totalActiveInVZFromThisIntegration > 0)
                            {
                                // The share of this integration's active assets touched recently.
                                // For example, 185 recent out of 250 active gives 18500/250 = 74,
                                // under 80 and flagged. If either total is 0 the share stays 0, so
                                // an integration that reported no additions or syncs always fails
                                // this check.
                                percentageFromGoogleVSTotal = Math.Abs((totalImportedInVZRecently * 100) / totalActiveInVZFromThisIntegration);
                            }
                            
                            if (percentageFromGoogleVSTotal >= 80)
                            {
                                log += "\nThe % of assets synchronized recently (" + totalImportedInVZRecently + ") vs the total active is close...OK";
                            }
                            else
                            {
                                log += "\nThe % of assets synchronized recently ("+ totalImportedInVZRecently + ") vs the total active is NOT close...Not OK";
                                foundProblem = true;
                            }

                            // A last run that processed nothing is flagged even when every other
                            // check passed.
                            if (totalProcessed == 0)
                            {
                                log += "\nTotal processed last time: 0 ??? ... NOT OK";
                                foundProblem = true;
                            }
                        }
                        
                    }
                }
                // Reached only when no exception occurred. The full analysis is logged at verbose
                // level whether or not a problem was found.
                MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.MoreDetailOrMoreVerbose);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }


            return !foundProblem;
        }
        /// <summary>
        /// Suspends the Google user whose ID is the local account's ExternalID, by sending an
        /// update that sets only Suspended. Returns true when the call does not throw. An account
        /// without an ExternalID makes no call and returns false.
        /// </summary>
        public bool SuspendUser(UserAccount user)
        {
            bool success = false;
            try
            {
                //We'll need the external ID of the user for this operation
                if (!string.IsNullOrWhiteSpace(user.ExternalID))
                {                   
                    var updated = new User
                    {
                        Suspended = true
                    };
                    _directoryService.Users.Update(updated, user.ExternalID).Execute();
                    //response can be null.
                    success = true;

                    MqEventLog.LogInformation("Google user with ID=" + user.ExternalID + " was suspended, VZ user: " + user.ID);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return success;
        }

        /// <summary>
        /// Makes sure the rule points at the local organization for its Google tenant. An
        /// organization that already carries the tenant as its external ID is used directly;
        /// otherwise LinkToOrganization matches one by email domain or creates one. Does nothing
        /// when there is no service or no tenant ID.
        /// </summary>
        public void LoadOrganization()
        {
            try
            {
                if (_directoryService != null && !string.IsNullOrEmpty(_importRule.TenantID))
                {
                    //First of all, link the Configuration Item to the organization.
                    var org = _session.Organizations.FindWithExternalID(_importRule.TenantID);
                    if (org == null)
                    {
                        LinkToOrganization(_directoryService, _importRule);
                    }
                    else
                    {
                        // The rule is reassigned only when it has no organization or a different
                        // one.
                        if (_importRule.Organization == null || _importRule.Organization.ID != org.ID)
                        {
                            _importRule.Organization = org;
                        }
                    }
                    MqEventLog.LogInformation("Using organization:" + _importRule.Organization.ID + " for Google tenant " + _importRule.TenantID, MqEventLog.EventLogLevel.MoreDetailOrMoreVerbose);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Fetches the Google customer, falling back to the first listed domain when the customer
        /// gives none, and turns a bare domain into 'info@&lt;domain&gt;' so it can be matched by
        /// member email. A local organization found that way gets the tenant ID stored as its
        /// external ID, so the next LoadOrganization finds it directly. Otherwise a new
        /// organization is created from the Google data. With no domain at all, nothing is linked.
        /// </summary>
        private void LinkToOrganization(DirectoryService directoryService, ImportRule importRule)
        {
            try
            {
                //Cannot change the name of the organization 
                var googleOrg = GetOrganizationFromGoogleCustomer(directoryService, importRule.TenantID);
                if (string.IsNullOrWhiteSpace(googleOrg.Email))
                {
                    SetOrganizationDomainFromGoogleDomains(directoryService, googleOrg, importRule.TenantID);
                }
                
                if (!string.IsNullOrEmpty(googleOrg.Email))
                {
                    if (!googleOrg.Email.Contains("@"))
                    {
                        googleOrg.Email = "info@" + googleOrg.Email;
                    }
                    var existingOrg = _session.Organizations.FindFromMemberEmail(googleOrg.Email);
                    if (existingOrg != null)
                    {
                        MqEventLog.LogWarning("The organization :" + existingOrg.Name + " is already using the email domain " + googleOrg.Email
                                                + " but not using the external customer id (Tenant): " + importRule.TenantID
                                                + "\nUpdating the organization to have the external id for faster lookup.");

                        // Only the external ID is added to the organization's current field values
                        // before saving, so its other fields keep their values.
                        FieldValueCollection recordVal = existingOrg.DtsRec.FieldValuesToSave();
                        recordVal.Add(UserAccount.DtsFields.ExternalID, importRule.TenantID);
                        existingOrg.DtsRec.Update(recordVal);

                        importRule.Organization = existingOrg;
                    }
                    else
                    {
                        MqEventLog.LogInformation("Creating a new org, since none found using the domain:" + googleOrg.Email, MqEventLog.EventLogLevel.MoreDetailOrMoreVerbose);
                        // The organization is created from the unsaved object built from the
                        // Google customer, then reloaded by the new record ID for the rule.
                        int recID = _session.Organizations.Create(googleOrg);
                        importRule.Organization = new OrganizationAccount(_session, recID);
                    }   
                }
                
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
        }
        /// <summary>
        /// Builds an unsaved organization from the Google customer. Email holds the domain,
        /// ExternalID the customer ID, and Name the postal organization name or 'Organization:
        /// &lt;domain&gt;'. A location is set when the country code maps to a known country name.
        /// On an error, the object is returned with whatever fields were set before the failure,
        /// and the error is logged.
        /// </summary>
        private UserAccountBase GetOrganizationFromGoogleCustomer(DirectoryService directoryService, string customerID)
        {
            UserAccountBase org = new UserAccountBase();
            try
            {
                //Must use customer key = my_customer to refer to my own customer ID, or use the internal customer ID
                //Read:https://developers.google.com/admin-sdk/directory/reference/rest/v1/customers/get
                var result = directoryService.Customers.Get(customerID).Execute();
                /*  Extra fields that come back from here: (public web site can also be returned)
                CustomerCreationTime	string	The customer's creation time (Readonly)
                ETag	            string	ETag of the resource.
                Kind	            string	Identifies the resource as a customer. Value: admin#directory#customer
                Language	        string	The customer's ISO 639-2 language code. See the Language Codes page for the list of supported codes. Valid language codes outside the supported set will be accepted by the API but may lead to unexpected behavior. */

                org.Email = result.CustomerDomain;
                org.ExternalID = customerID;
                org.Name = result.PostalAddress.OrganizationName;
                if (string.IsNullOrEmpty(org.Name))
                {
                    org.Name = "Organization: " + org.Email;
                }
                // The location is matched by the country's name against local locations' short
                // names. No match, or an unknown country code, leaves LocationID unset.
                var countryName = VNLocationCollection.GetCountryName(result.PostalAddress.CountryCode);
                if (!string.IsNullOrEmpty(countryName))
                {
                    var location = _session.Locations.GetByShortName(countryName);
                    if (location != null)
                    {
                        org.LocationID = location.ID;
                    }
                }
                MqEventLog.LogInformation("Customer domain from customers is:" + org.Email + "\nExternal ID: "+org.ExternalID+ "\nOrg name: " 
                                                + org.Name + "\nCountry:" + countryName);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error using Google customer entity. Error:" + ex);
            }
            return org;
        }
        /// <summary>
        /// Sets org.Email to the first domain Google lists for the customer. An empty list or a
        /// failed call is logged and leaves Email unchanged.
        /// </summary>
        private void SetOrganizationDomainFromGoogleDomains(DirectoryService directoryService, UserAccountBase org, string customerID)
        {
            try
            {
                //Read: https://developers.google.com/admin-sdk/directory/v1/reference/domains
                var response = directoryService.Domains.List(customerID).Execute();

                org.Email = response.Domains[0].DomainName;
                MqEventLog.LogInformation("Customer domain from domains:" + org.Email);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError("Error using Google domains:" + ex);
            }
        }

        /// <summary>
        /// Resolves an org unit path to its Google ID, after trimming slashes the same way
        /// GetDevicesRequest does. The response is logged in full. On failure, the trimmed path
        /// itself is returned.
        /// </summary>
        public string GetOUID(string ouName)
        {
            try
            {
                ouName = ouName.Trim(new char[] { '/' });

                var response = _directoryService.Orgunits.Get(_importRule.TenantID, ouName).Execute();
                _importRule.Logger.LogInformation("OrgUnit details:" + VNString.JSON_Serialize(response));

                return response.OrgUnitId;
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return ouName;
        }
        /// <summary>
        /// Lists every org unit below the given path (Type All) and returns their paths. Returns
        /// null when the call fails, including when Google returns no OrganizationUnits list,
        /// because Select then throws before children is assigned.
        /// </summary>
        public IEnumerable<string> GetAllOUChildren(string ouName)
        {
            IEnumerable<string> children = null;
            try
            {
                ouName = ouName.Trim(new char[] { '/' });

                var request = _directoryService.Orgunits.List(_importRule.TenantID);
                request.Type = OrgunitsResource.ListRequest.TypeEnum.All;
                request.OrgUnitPath = ouName;

                var response = request.Execute();

                // The sequence is lazy over the response list; Count enumerates it once here for
                // the log, and the caller enumerates it again.
                children = response.OrganizationUnits.Select(x => x.OrgUnitPath);
                _importRule.Logger.LogInformation("OrgUnit [" + ouName + "] has a total of " + children.Count() + " child OUs.", MqEventLog.EventLogLevel.MoreDetailOrMoreVerbose);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return children;
        }
    }
}
