/*
 * Runs the scheduled OneRoster user imports. ImportUsers loads the OneRoster user import rules and
 * keeps the ones whose schedule says they are due. For each due rule it gets an OAuth access token
 * from GetAuthenticationToken and passes that token to OneRosterImporter. The token request and
 * the import are each blocked on with Wait under the same timeout, so the rules run one after
 * another. A rule's last-run data is written here when its import task completes within that
 * bound. Errors are logged and not rethrown, and OneRosterOAuth is the shape the token response is
 * read into.
 */
#region Using

using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http.Headers;

using MqCenCore;
using MqUtilsNET;
using CyneZo;

using Newtonsoft.Json;

using RecordImporter.Entities.OneRoster;

#endregion


namespace RecordImporter
{
    public class OneRosterConnector
    {
        /// <summary>
        /// Milliseconds passed to Task.Wait for both the token request and each rule's import task.
        /// When the wait runs out, Wait returns false instead of throwing.
        /// </summary>
        private const int MAX_WAITING_IMPORT_USERS_FROM_OR = 43200000; //720 minutes == 12 hours i.e. half a day. 12 * 60 * 60 *1000= 43,200,000

        public OneRosterConnector()
        {
        }
        
        /// <summary>
        /// Every wait inside is a blocking Wait, so this runs to completion on the caller's thread
        /// even though it is marked async. All exceptions are caught and logged here, so none reach
        /// the caller.
        /// </summary>
        public async void ImportUsers(MqCensusSessionCore session)
        {
            try
            {
                MqEventLog.LogInformation("Start");
                // get import rules for users

                List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Users, ImportRule.SourceSystemType.OneRoster, session);
                if (rules != null)
                {   //filter rules that are due to run
                    // Only rules whose IsTimeToRun is true survive. When none are due, the method
                    // logs only Start and End.
                    rules = rules.Where(r => r.IsTimeToRun()).ToList();
                    if (rules.Count > 0)
                    {
                        MqEventLog.LogInformation("Executing # rules: " + rules.Count);
                        // Called once before any rule runs; its return value is not used here.
                        session.Projects.GetUsersProject();
                        foreach (ImportRule rule in rules)
                        {
                            MqEventLog.LogInformation("Executing rule #: " + rule.ID);

                            // The wrapped rule goes to the importer, while the plain rule is still
                            // used for the token and for SetLastRunData.
                            UserImportRule importRule = new UserImportRule(session, rule);

                            //obtenemos el token
                            Task<string> getToken = GetAuthenticationToken(rule);

                            // When the token task does not finish in time, the rule is skipped
                            // with no log entry and no last-run update.
                            bool boolStartedOK = getToken.Wait(MAX_WAITING_IMPORT_USERS_FROM_OR);
                            if (boolStartedOK)
                            {
                                String authToken = getToken.Result;
                                // Logs only whether a token came back, never the token itself.
                                // GetAuthenticationToken returns "" on any failure, and the import
                                // still runs with that empty token.
                                MqEventLog.LogInformation("authToken=" + (String.IsNullOrEmpty(authToken) ? "" : "***"));

                                OneRosterImporter userImporter = new OneRosterImporter(importRule, session, authToken);
                                // Import catches and logs its own exceptions, so a failed import
                                // still finishes its task and counts as finished here.
                                bool finished = userImporter.Import().Wait(MAX_WAITING_IMPORT_USERS_FROM_OR);

                                if (finished)
                                {
                                    MqEventLog.LogInformation("Finished getting Users");
                                    // Reached only after the import task completes within the
                                    // timeout.
                                    rule.SetLastRunData(1);
                                }
                                else
                                {
                                    MqEventLog.LogWarning("OneRosterConnector.GetUsers: Timeout exceeded getting Users");
                                };
                            }
                        }
                    }
                }
                else
                {
                    // Reached only when Load returns null. An empty list takes the other branch
                    // and simply runs no rules.
                    MqEventLog.LogInformation("OneRosterConnector.ImportUsers: there are no import rules to execute", MqEventLog.EventLogLevel.Error);
                }
                MqEventLog.LogInformation("End");
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Uses the client-credentials grant. The client ID and secret are joined as "id:secret",
        /// UTF-8 encoded and Base64 encoded into a Basic Authorization header. The form body
        /// grant_type=client_credentials is then posted. Because the base address "S/API/token" has
        /// no trailing slash, the relative path replaces its last segment, so a ServiceURL of S
        /// posts to S/API/oauth/access_token/. Any exception is logged and "" is returned.
        /// </summary>
        public async Task<String> GetAuthenticationToken(ImportRule rule)
        {
            try
            {
                string strResponse = "";
                var strURL = rule.ServiceURL;
                var strClientID = rule.ClientID;
                var strClientSecret = rule.SecretKey;
                MqEventLog.LogInformation("strURL=" + strURL + "; strClientID=" + strClientID + "; strClientSecret=***");

                var encodeAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Format("{0}:{1}", strClientID, strClientSecret)));

                var http = new HttpClient { BaseAddress = new Uri(strURL + "/API/token") };

                // http://www.1edtech.org/openapi/#oauth.access_token.post
                http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", string.Format("Basic {0}", encodeAuth));
                var message = new HttpRequestMessage(HttpMethod.Post, "oauth/access_token/");
                string sc = "grant_type=client_credentials";
                message.Content = new StringContent(sc, Encoding.UTF8, "application/x-www-form-urlencoded");

                var result = await http.SendAsync(message).ConfigureAwait(false);
                // On a non-success status, strResponse stays "". Deserialising "" yields null, so
                // reading access_token throws, and the catch turns that into "".
                if (result.IsSuccessStatusCode)
                {
                    strResponse = await result.Content.ReadAsStringAsync();
                }

                OneRosterOAuth a = JsonConvert.DeserializeObject<OneRosterOAuth>(strResponse);

                return a.access_token;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return "";
            }
        }
    }

    /// <summary>
    /// Property names match the JSON keys of the token response. expires_in is read as a string.
    /// </summary>
    class OneRosterOAuth
    {
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
    }
}
