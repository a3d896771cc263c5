/*
 * Runs PowerSchool user-import rules for a session. Each public entry point loads the
 * Users/PowerSchool rules and gets an OAuth token for each rule through GetAuthenticationToken. It
 * then passes the rule, session and token to a PowerSchoolImporter to count students, test
 * extensions or import users. GetAuthenticationToken posts a client-credentials request and reads
 * the JSON reply into the private PowerSchoolOAuth class. Each entry point wraps its whole rule
 * loop in one try/catch, so an exception from any rule is logged and skips the rules after it in
 * that call.
 */
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using CyneZo;

namespace RecordImporter
{
    /// <summary>
    /// Holds no instance state, so one instance can serve any number of calls and sessions.
    /// </summary>
    public class PowerSchoolConnector
    {
        #region const
        /// <summary>
        /// Passed to Task.Wait as milliseconds, so it bounds both the token request and, in
        /// ImportUsers, the whole import of a rule.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_PS = 43200000; //12 hours   
    #endregion
    #region constructor
        public PowerSchoolConnector()
        {
        }
        #endregion

        #region methods
        /// <summary>
        /// Counts students for every PowerSchool user rule, whether or not it is due, passing
        /// conditionsQuery to the importer unchanged. Being async void, it returns to its caller at
        /// the first await that does not finish synchronously, and its errors surface only through
        /// the log.
        /// </summary>
        public async void GetStudentsCount(MqCensusSessionCore session, string conditionsQuery)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount - Start");

                List<ImportRule> lstRules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, session);

                // A null result takes the else branch and logs that there are no rules. An empty
                // list passes this check but logs nothing besides Start and End.
                if (lstRules != null)
                {
                    if (lstRules.Count > 0)
                    {
                        VNProject project = session.Projects.GetUsersProject();

                        foreach (ImportRule rule in lstRules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount. Executing # rule: " + rule.ID);

                            //Create our Import Rule class
                            UserImportRule importRule = new UserImportRule(session, rule);

                            // The token fetch blocks this thread for up to the timeout. If Wait
                            // returns false, the rule is skipped with no log entry.
                            Task<string> task = GetAuthenticationToken(rule);
                            if (task.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = task.Result;

                                // Logs only whether a token arrived, not the token itself. A
                                // failed fetch completes with an empty string, so it logs false
                                // and still reaches the importer.
                                MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount authToken received=" + !String.IsNullOrEmpty(authToken));

                                PowerSchoolImporter importer = new PowerSchoolImporter(importRule, session, authToken);
                                // Rules are awaited one after another, so counts for different
                                // rules do not overlap.
                                await importer.GetStudentCount(conditionsQuery).ConfigureAwait(false);
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount: there are no import rules to execute", MqEventLog.EventLogLevel.Minimal);
                }
            }
            catch (Exception excp)
            {
                MqEventLog.LogError(excp);
            }

            MqEventLog.LogInformation("PowerSchoolConnector.GetStudentsCount - End");
        }

        /// <summary>
        /// Follows the same per-rule flow as GetStudentsCount, but runs the importer's extension
        /// test instead of a count.
        /// </summary>
        public async void TestPowerSchoolExtensions(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions - Start");

                List<ImportRule> lstRules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, session);

                if (lstRules != null)
                {
                    if (lstRules.Count > 0)
                    {
                        MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rules: " + lstRules.Count);

                        VNProject project = session.Projects.GetUsersProject();

                        foreach (ImportRule rule in lstRules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions. Executing # rule: " + rule.ID);

                            //Create our Import Rule class
                            UserImportRule importRule = new UserImportRule(session, rule);

                            Task<string> task = GetAuthenticationToken(rule);
                            if (task.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = task.Result;

                                MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions authToken received=" + !String.IsNullOrEmpty(authToken));

                                PowerSchoolImporter importer = new PowerSchoolImporter(importRule, session, authToken);
                                await importer.TestPowerSchoolExtensions().ConfigureAwait(false);
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions: there are no import rules to execute", MqEventLog.EventLogLevel.Minimal);
                }
            }
            catch (Exception excp)
            {
                MqEventLog.LogError(excp);
            }

            MqEventLog.LogInformation("PowerSchoolConnector.TestPowerSchoolExtensions - End");
        }

        /// <summary>
        /// Imports users only for rules whose IsTimeToRun is true. After each completed import, the
        /// rule's last-run data is recorded.
        /// </summary>
        public async void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - Start");

                List<ImportRule> lstRules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.PowerSchool, session);

                if (lstRules != null)
                {
                    // The filter runs after the null check, so rules that are all filtered out end
                    // silently without the "no rules" message.
                    lstRules = lstRules.Where(r => r.IsTimeToRun()).ToList();

                    if (lstRules.Count > 0)
                    {
                        MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rules: " + lstRules.Count);

                        VNProject project = session.Projects.GetUsersProject();

                        foreach (ImportRule rule in lstRules)
                        {
                            MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers. Executing # rule: " + rule.ID);

                            //Create our Import Rule class
                            UserImportRule importRule = new UserImportRule(session, rule);

                            Task<string> task = GetAuthenticationToken(rule);
                            if (task.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                            {
                                string authToken = task.Result;

                                MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers authToken received=" + !String.IsNullOrEmpty(authToken));

                                // Set before the importer is built so that it is in place on the
                                // rule the importer receives.
                                importRule.SkipIfNoEmail = true;
                                PowerSchoolImporter importer = new PowerSchoolImporter(importRule, session, authToken);
                                // The import is blocked on with the same timeout rather than
                                // awaited. If the task faults, Wait throws an AggregateException
                                // that the outer catch logs, and the remaining rules are skipped.
                                Task taskUsers = importer.Import();

                                if (taskUsers.Wait(MAX_WAITING_IMPORT_USERS_FROM_PS))
                                {
                                    MqEventLog.LogInformation("PowerSchoolConnector.GetUsers: Finished getting Users");
                                    // Recorded only when the import finished within the timeout. A
                                    // timed-out rule keeps its previous last-run data.
                                    rule.SetLastRunData(1);
                                }
                                else
                                {
                                    MqEventLog.LogWarning("PowerSchoolConnector.GetUsers: Timeout exceeded getting Users");
                                }
                            }
                        }
                    }
                }
                else
                {
                    MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.Minimal);
                }
            }
            catch (Exception excp)
            {
                MqEventLog.LogError(excp);
            }

            MqEventLog.LogInformation("PowerSchoolConnector.ImportUsers - End");
        }

        /// <summary>
        /// Exchanges the rule's client ID and secret for an access token using the OAuth
        /// client-credentials grant. It returns an empty string if any step throws.
        /// </summary>
        public async Task<string> GetAuthenticationToken(ImportRule rule)
        {
            try
            {
                string strResponse = "";
                string strURL = rule.ServiceURL;
                string strClientID = rule.ClientID;
                string strClientSecret = rule.SecretKey;

                // The secret is left out of the log line; only the URL and client ID are written.
                MqEventLog.LogInformation("PowerSchoolConnector.GetAuthenticationToken - strURL=" + strURL + "; strClientID=" + strClientID);

                // Builds the Basic credential as Base64 of "id:secret" in UTF-8. For example, ID
                // "a" and secret "b" give "a:b", which encodes to "YTpi".
                var svcCredentials = Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Format("{0}:{1}", strClientID, strClientSecret)));

                // A relative request URI is resolved against BaseAddress by standard URI rules. If
                // ServiceURL has no trailing slash, its last path segment is replaced rather than
                // extended.
                HttpClient client = new HttpClient
                {
                    BaseAddress = new Uri(strURL)
                };
                // TryAddWithoutValidation adds the header value as written, without the header
                // parser checking the Basic scheme string.
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", String.Format("Basic {0}", svcCredentials));

                var request = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");
                var strBody = "grant_type=client_credentials";
                request.Content = new StringContent(strBody, Encoding.UTF8, "application/x-www-form-urlencoded"); //Content-Type MUST be like this!
                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);

                // On a non-success status the body is never read, so strResponse stays empty and
                // no token comes from the reply.
                if (response.IsSuccessStatusCode)
                {
                    strResponse = await response.Content.ReadAsStringAsync();
                }
                
                // The property names match the JSON keys of the token reply, so Json.NET binds
                // them without attributes.
                PowerSchoolOAuth oauth = JsonConvert.DeserializeObject<PowerSchoolOAuth>(strResponse);

                return oauth.access_token;
            }
            catch (Exception excp)
            {
                MqEventLog.LogError(excp);
            }

            // Reached only after a caught exception. Callers then receive an empty string, which
            // the connector methods log as received=false.
            return "";
        }

        public void SyncCharges(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("SyncCharges");
            }
            catch (Exception excp)
            {
                MqEventLog.LogError(excp);
            }
        }

        #endregion

    #region aux methods
        /// <summary>
        /// Returns the IDs of the project's records whose Related_Money_Transaction column is null.
        /// It returns null if building the query or reading the IDs throws.
        /// </summary>
        private int[] GetRecordsThatNeedCreatingTxn(MqCensusSessionCore session, VNProject project)
        {
            int[] arrDefaultSelectedIDs = null;

            try
            {
                DtsRecordCollection recordsColls = project.Records;
                SQLStatementBuilder embClause = new SQLStatementBuilder();

                embClause.AddCondition_IsNull("Related_Money_Transaction");

                arrDefaultSelectedIDs = recordsColls.GetIDs(embClause);
            }
            catch (Exception excp)
            {
                MqEventLog.LogError(excp);
            }

            return arrDefaultSelectedIDs;
        }
    #endregion
    #region aux classes 

        /// <summary>
        /// Helper class to extract the OAuth Response fields.
        /// </summary>
        private class PowerSchoolOAuth
        {
            /// <summary>
            /// GetAuthenticationToken returns only this property from the parsed reply.
            /// </summary>
            public string access_token { get; set; }
            public string token_type { get; set; }
            public string expires_in { get; set; }
        }
        #endregion
    }
}
