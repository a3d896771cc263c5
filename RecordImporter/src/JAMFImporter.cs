/*
 * Pulls computer and mobile-device records from a JAMF server into the asset project, driven by
 * the JAMF asset import rules. SyncAll is the entry point: it checks the schedule, picks the rules
 * that are due, gives each one a fresh JAMFProvider, and hands that provider to JAMFAssetImporter
 * for each entity type the rule selects. JAMFProvider keeps the rule's credentials and uses Basic
 * authentication to get a bearer token from the auth endpoint. It then fetches pages of computers
 * or mobile devices over REST. JAMFDevices parses a response into a list of JAMFDevice. The Token
 * and Expires set by StartAuth are the state shared between authentication and every later
 * request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyneZo;
using MqUtilsNET;
using MqCenCore;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System.Globalization;
using RestSharp;

namespace RecordImporter
{
    /// <summary>
    /// Wraps devices in an object property; JAMFDevices.Process instead expects the response to be
    /// a bare JSON array.
    /// </summary>
    public class RootDevices
    {
        // If the json has a doucment root use this
        public List<Mobile_Device> mobile_device { get; set; }

    }

    public partial class JAMFDevices
    {
        private readonly string originalString;
        /// <summary>
        /// Parsing happens in the constructor, so an instance is ready to use as soon as it is
        /// built.
        /// </summary>
        public JAMFDevices(string result)
        {
            this.originalString = result;
            Process();
        }

        private void Process()
        {
            try
            {
                // A null or empty response skips deserialization and leaves list as it was.
                if (!String.IsNullOrEmpty(this.GetOriginalString()))
                {
                    // A malformed payload throws here and is caught below, so the caller still
                    // gets an instance instead of an exception.
                    list = VNString.JSON_Deserialize<List<JAMFDevice>>(this.GetOriginalString());

                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Minimal_information);
            }
        }
        public string GetOriginalString()
        {
            return originalString;
        }
    }

    public partial class JAMFImporter
    {
        public JAMFImporter(MqCensusSessionCore session)
        {
            _session = session;
            // Only the first JAMF asset rule decides whether the importer is enabled; a missing
            // rule means disabled.
            _rule = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Asset, ImportRule.SourceSystemType.JAMF, session);
            IsEnabled = _rule != null && _rule.Enabled;
        }
        public bool IsEnabled { get; set; }

        public static int Max_Waiting = 7200000; //7,200,000

        public string Token
        {
            get => _token;
            set => _token = value;
        }

        public int MAX_RESULTS_PER_QUERY_PAGE = 100;

        string _token;

        JAMFProvider _provider;

        readonly MqCensusSessionCore _session;

        readonly ImportRule _rule;



        /// <summary>
        /// The schedule of the first rule gates the whole run. Each due rule is then processed on
        /// its own, and any exception is logged instead of thrown.
        /// </summary>
        public bool SyncAll()
        {
            bool ret = false;
            try
            {
                ScheduledTask task = this._rule.GetScheduledTask();
                // With no scheduled task on the first rule, nothing runs and nothing is logged.
                if (task != null)
                {
                    if (task.IsTimeToRun())
                    {
                        MqEventLog.LogInformation("JAMFImporter.SyncAll Started", MqEventLog.EventLogLevel.Minimal_information);
                        _assetProject = _session.Projects.Get(VNProject.ProjTemplate.AssetProj);
                        List<ImportRule> rules = ImportRuleCollection.Load(ImportRule.ImportEntityType.Asset,
                                                                 ImportRule.SourceSystemType.JAMF, _session);
                        // Rules are filtered a second time by their own schedule, so a rule that
                        // is not due is skipped even when the gating task fires.
                        rules = rules.Where(r => r.IsTimeToRun()).ToList();
                        if (rules.Count > 0)
                        {
                            MqEventLog.LogWarning("JAMFImporter.Sync. Will import " + rules.Count + " rules from JAMF",
                                MqEventLog.EventLogLevel.Minimal_information);
                            foreach (ImportRule r in rules)
                            {
                                JAMFAssetImporter importer = new JAMFAssetImporter(_assetProject, r);
                                // Gives the meaning of the option IDs that ValueIDs resolves from
                                // the rule's multi-choice value.
                                Field entities = _session.Projects.Get(VNProject.ProjTemplate.DataTools).Fields
                                    .GetField(ConfigurationItem.DtsFields.EntitiesToSynchronize);

                                MultiChoiceValues values = r.DtsRecord.GetFieldValueMC(ConfigurationItem.DtsFields.EntitiesToSynchronize);
                                // A rule with no entities selected is skipped entirely.
                                if (values != null)
                                {
                                    List<int> options = values.ValueIDs(entities);
                                    // Clearing the logger first means the rule's log only holds
                                    // output from this run.
                                    r.Logger.Clear();
                                    r.Logger.LogInformation("Entities:" + options.Count + " found", MqEventLog.EventLogLevel.Detailed_information);
                                    StringBuilder txt = new StringBuilder();
                                    // A new provider per rule keeps each rule's credentials and
                                    // token apart; it starts with no token until StartAuth runs.
                                    _provider = new JAMFProvider(r);
                                    foreach (int item in options)
                                    {
                                        // Only IDs 1 and 10 are handled. For example, options [1,
                                        // 10] import computers first and then mobile devices,
                                        // while any other ID is ignored.
                                        switch (item)
                                        {
                                            case 1: // Device
                                                txt.Append("Desktop,");
                                                importer.ImportComputers(_provider);
                                                break;

                                            case 10:
                                                {
                                                    txt.Append("Mobile Phone,");
                                                    importer.ImportDevices(_provider);

                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            MqEventLog.LogError("GetAzureDevices: there are no import rules to execute",
                                MqEventLog.EventLogLevel.Minimal_information);
                        }
                    }

                    else
                    {
                        MqEventLog.LogInformation("No JAMF integration to run", MqEventLog.EventLogLevel.Detailed_information);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError("GetAzureDevices: " + e, MqEventLog.EventLogLevel.Minimal_information);
            }

            return ret;
        }
    }

    internal class JAMFProvider
    {
        public HttpClient client;

        public DateTime Expires { get; internal set; }

        public string Token { get; internal set; }

        readonly string _clientID;

        readonly string _secretKey;

        readonly string _serviceURL;

        public int MAX_RESULTS_PER_QUERY_PAGE = 100;

        public JAMFProvider(ImportRule rule)
        {
            _clientID = rule.ClientID;
            _secretKey = rule.SecretKey;
            _serviceURL = rule.ServiceURL;
        }

        public JAMFProvider(string clientID, string secretKey, string serviceURL)
        {
            _clientID = clientID;
            _secretKey = secretKey;
            _serviceURL = serviceURL;
        }




        /// <summary>
        /// Builds a new HttpClient on every call, asks for a token, and stores Token and Expires on
        /// success. It returns false on a non-success status or any exception, and then leaves the
        /// old Token and Expires untouched.
        /// </summary>
        public bool StartAuth()
        {
            bool ret = false;
            try
            {

                client = new HttpClient();
                // The Basic credential is the ASCII bytes of "clientID:secretKey" in Base64.
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_clientID + ":" +
                    _secretKey)));
                client.BaseAddress = new Uri(_serviceURL);
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_clientID + ":" +
                    _secretKey)));
                // Posts with an empty body and blocks on Result, so the calling thread waits for
                // the response.
                HttpResponseMessage resp = client.PostAsync("api/v1/auth/token", null).Result;

                if (resp.IsSuccessStatusCode)
                {
                    var result = resp.Content.ReadAsStringAsync().Result;
                    JObject json = JObject.Parse(result);
                    Token = ((string)json.GetValue("token")).ToString();
                    CultureInfo culture = new CultureInfo("en-US");
                    // The expiry text is parsed with en-US rules, so month/day order does not
                    // depend on the server's culture.
                    Expires = DateTime.Parse(json.GetValue("expires").ToString(), culture);
                    ret = true;
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Minimal_information);
            }

            return ret;
        }

        /// <summary>
        /// Each path starts with "/" and is appended directly to ServiceURL, so a ServiceURL ending
        /// in "/" produces a double slash.
        /// </summary>
        public static readonly string Buildings = "/JSSResource/buildings";
        public static readonly string Categories = "/JSSResource/categories";
        public static readonly string Computers = "/JSSResource/computers";
        public static readonly string Departments = "/JSSResource/departments";
        public static readonly string MobileDevices = "/JSSResource/mobiledevices";
        public static readonly string Packages = "/JSSResource/packages";
        public static readonly string Policies = "/JSSResource/policies";
        public static readonly string Scripts = "/JSSResource/scripts";
        public static readonly string Sites = "/JSSResource/sites";
        public static readonly string Users = "/JSSResource/users";



        public enum Services
        {
            Computers = 0,
            MobileDevices = 1,
            Users = 2,
            Sofware = 3,
            Printers = 4,
            Departmants = 5,
        }

        /// <summary>
        /// Fetches one page of computers. It returns null when the request does not finish, the
        /// body is empty, or any step throws; exceptions are logged at detailed level.
        /// </summary>
        internal JAMFComputers GetComputers(ImportRule importRule, int pageNumber = 0)
        {


            JAMFComputers licenses = null;
            try
            {
                Task<IRestResponse> task = null;
                StringBuilder sb = new StringBuilder();
                // This uses the rule passed in, not the provider's own _serviceURL, so the two can
                // point to different servers.
                sb.Append(importRule.ServiceURL);
                sb.Append(JAMFProvider.Computers);
                // One page of at most MAX_RESULTS_PER_QUERY_PAGE records, for example
                // "?page=0&page-size=100".
                sb.Append("?page=" + pageNumber);
                sb.Append("&page-size=" + MAX_RESULTS_PER_QUERY_PAGE);
                var client = new RestClient(sb.ToString());
                var request = new RestRequest(sb.ToString());

                // StartAuth runs only when the rule's ExpirationDate field is later than the
                // current time. Otherwise the stored Token is sent as it is, and its result is not
                // checked either way.
                if (DateTime.Compare(importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate), DateTime.Now) > 0)
                {
                    this.StartAuth();
                }

                // If StartAuth has never succeeded, Token is null and the header becomes just
                // "Bearer ".
                request.AddHeader("authorization", "Bearer " + this.Token);
                request.AddHeader("accept", "application/json");

                task = client.ExecuteAsync(request);
                AzureConnector azure = new AzureConnector(importRule);
                // Waiting is delegated to AzureConnector; after it returns, the task may still be
                // faulted, cancelled, or unfinished.
                azure.WaitForTask(task);
                // Only a task that ran to completion is read, so a timeout or a failed request
                // yields null rather than a partial result.
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    string str = task.Result.Content;
                    if (!String.IsNullOrEmpty(str))
                    {
                        // Any HTTP status that still returns a body is passed on to be parsed,
                        // including error responses.
                        licenses = new JAMFComputers(str);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Detailed_information);
            }
            return licenses;
        }


        /// <summary>
        /// Mirrors GetComputers for the mobile-devices endpoint, with the same authentication rule
        /// and the same null results on failure.
        /// </summary>
        internal JAMFDevices GetDevices(ImportRule importRule, int pageNumber = 0)
        {


            JAMFDevices licenses = null;
            try
            {
                Task<IRestResponse> task = null;
                StringBuilder sb = new StringBuilder();
                sb.Append(importRule.ServiceURL);
                sb.Append(JAMFProvider.MobileDevices);
                // Same paging as GetComputers: one page of up to 100 mobile devices.
                sb.Append("?page=" + pageNumber);
                sb.Append("&page-size=" + MAX_RESULTS_PER_QUERY_PAGE);
                var client = new RestClient(sb.ToString());
                var request = new RestRequest(sb.ToString());

                // The same ExpirationDate comparison as in GetComputers decides whether a new
                // token is fetched before the request.
                if (DateTime.Compare(importRule.DtsRecord.GetFieldValueD(ConfigurationItem.DtsFields.ExpirationDate), DateTime.Now) > 0)
                {
                    this.StartAuth();
                }

                request.AddHeader("authorization", "Bearer " + this.Token);
                request.AddHeader("accept", "application/json");

                task = client.ExecuteAsync(request);
                AzureConnector azure = new AzureConnector(importRule);
                azure.WaitForTask(task);
                // Reads the body only from a completed task; any other status leaves the result
                // null.
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    string str = task.Result.Content;
                    if (!String.IsNullOrEmpty(str))
                    {
                        // JAMFDevices parses in its constructor and logs its own parse errors, so
                        // a bad body still returns an instance instead of null.
                        licenses = new JAMFDevices(str);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e, MqEventLog.EventLogLevel.Detailed_information);
            }
            return licenses;
        }

    }

}
