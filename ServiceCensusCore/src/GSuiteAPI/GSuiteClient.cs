/*
 * Connects a census session to a Google Workspace tenant through the Admin Directory and Drive
 * APIs. It imports users, organizational units and Chrome OS devices, pushes asset edits and OU
 * moves back to Google, and validates Google ID tokens for sign-in. Every Google call obtains a
 * per-rule directory service from SessionDispatcher, keyed by the import rule's ID, so a rule
 * needs an open session before its sync or update calls can reach Google. Device sync refreshes OU
 * choices first and then hands the import to GoogleAssetImporter. The static token helpers read
 * the client ID that ConfigureAuthentication stores in GlobalVariables. Most public methods catch
 * every exception, log it through MqEventLog, and return a default instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Mvc;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Upload;
using MqCenCore;
using MqUtilsNET;
using RecordImporter;
using ServiceCensusCore.RequestResponseEntities;
using CyneZo;
using static MqCenCore.ImportRule;

namespace GSuiteAPI
{
    public partial class GSuiteClient : IExternalEntityActionExecuter
    {
        /// <summary>
        /// Timeout in milliseconds (60 seconds) for the blocking Wait calls in IsValidToken and
        /// OpenSession. When it expires, the caller treats the result as a failure and leaves the
        /// pending task running unobserved.
        /// </summary>
        private const int MAX_WAITING = 60000;
        /// <summary>
        /// GlobalVariables key for the client ID. ConfigureAuthentication writes it, and
        /// IsValidToken reads it back as the only accepted token audience. An unset value therefore
        /// makes every token fail audience checks.
        /// </summary>
        public const string GLOBAL_GOOGLE_CLIENTID = "GoogleClientID";
        public const string GLOBAL_GOOGLE_APIKEY = "GoogleAPIKey";
        /// <summary>
        /// Supplies the directory service for a given import rule ID. UpdateOU, SyncOUs, the
        /// importers, UpdateDevice and the Drive helpers all go through Get(importRule.ID) or
        /// Get(ruleID) rather than holding their own connection.
        /// </summary>
        public ServiceCensusCore.GSessionDispatcher SessionDispatcher { get; set; }
        /// <summary>
        /// Used only as the prefix in GetFileName, which appends a second ".xml". The generated
        /// names therefore contain ".xml" twice.
        /// </summary>
        private const string CHROMEBOOK_IMPORT_FILE = "ChromeOSDevices.xml";
        private const int MAX_RESULTS_PER_QUERY_PAGE = 100;

        /// <summary>
        /// Folder named "ChromeOsDevices" under the external imports folder. It is fixed once in
        /// the constructor.
        /// </summary>
        private string _importFilePath;
        public bool Simulation = false;

        #region Constructor...

        /// <summary>
        /// Creates a dispatcher bound to the same session this client uses. No Google connection is
        /// opened here; sessions are opened later through OpenSession on the dispatcher.
        /// </summary>
        public GSuiteClient(MqCensusSessionCore session)
        {
            _session = session;
            SessionDispatcher = new ServiceCensusCore.GSessionDispatcher(session);
            _importFilePath = Path.Combine(VIZORInstallationPaths.ExternalImportsFolder(), "ChromeOsDevices");
        }

        #endregion

        #region Sync data...

        private async System.Threading.Tasks.Task<IList<MobileDevice>> GetMobileDevices()
        {
            IList<MobileDevice> retVal = null;
            return retVal;
        }

        /// <summary>
        /// Returns six hard-coded sample devices without contacting Google, covering several OU
        /// paths. Some entries have blank location or user, and two entries share a serial number.
        /// Code that matches on those fields meets blanks and a duplicate when fed this list.
        /// </summary>
        private IList<ChromeOsDevice> GetChromeOsDevices_Sim()
        {
            IList<ChromeOsDevice> retVal = new List<ChromeOsDevice>();
            ChromeOsDevice device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3455";
            device.AnnotatedLocation = @"USA \ New York \ West Campus";
            device.AnnotatedUser = "asample@yourcompany";
            device.BootMode = "Verified";
            device.DeviceId = "c36848d6-da85-4f56-9d77-272a11b57eed";
            device.ETag = "&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/ESG3lNMTqt2Y9nc3GsQAQ34q8SU&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
            device.LastEnrollmentTime = DateTime.Parse("8/27/2019");
            device.LastSyncRaw = "2019-10-03T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/3/2019");
            device.MacAddress = "d8f2ca758596";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 1, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Staff";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "0WQF91BM500339D";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            retVal.Add(device);
            device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3457";
            device.AnnotatedLocation = @"USA \ New York \ Chelsea Office";
            device.AnnotatedUser = "Sam Example";
            device.BootMode = "Verified";
            device.DeviceId = "50814bd2-407d-4eb3-aa29-8fa65b0ffbbb";
            device.ETag = "&#x26;quot;6SvioVgzHpCuKx0aOweB485P0Qg/sOGWnAIjnOUrAEY63BV_PaaO2_Y&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-08-27T19:28:35.599Z";
            device.LastEnrollmentTime = DateTime.Parse("8/27/2019");
            device.LastSyncRaw = "2019-10-03T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/3/2019");
            device.MacAddress = "d8f2ca768004";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 2, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Staff";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "0WQF91BM500910R";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            retVal.Add(device);
            device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3459";
            device.AnnotatedLocation = @"USA \ New York \ Chelsea Office";
            device.AnnotatedUser = "bexample@yourcompany";
            device.BootMode = "Verified";
            device.DeviceId = "294D4F06-FBD6-4EC9-B65E-D1A1CC93DFBE";
            device.ETag = "&#x26;quot;E0EBA812083D4F05A7D1B42499F/D1BA50B4969C454E92F15BB0675&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/13/2019");
            device.MacAddress = "489D7BD80DBA";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 3, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Lost";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "6GZUG63H88LBNTE";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            retVal.Add(device);
            device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3460";
            device.AnnotatedLocation = "";
            device.AnnotatedUser = "bexample@yourcompany";
            device.BootMode = "Verified";
            device.DeviceId = "9B3D5A54-DBB9-4123-84D6-F4FCA239860C";
            device.ETag = "&#x26;quot;D8LZXFCWY9YM26LZR369MRDTW5D/8TKZ48EHGKCD97E7JCU82547MSA&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/13/2019");
            device.MacAddress = "F1BFA80A6BB8";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 4, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Repair";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "6GZUG63H88LBNTE";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            retVal.Add(device);
            device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3461";
            device.AnnotatedLocation = "";
            device.AnnotatedUser = "";
            device.BootMode = "Verified";
            device.DeviceId = "6425AEAE-B154-4628-B2B4-4D9F5A6F667C";
            device.ETag = "&#x26;quot;5TG4GN2S7HFLA9DG426RBRZF2EK/LPWM5BM39BCHWJ6PW8KCGH9PMUR&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/13/2019");
            device.MacAddress = "7B0B39DCBA98";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 5, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Retired";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "6RXSKLD4SM3Z8VG";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            retVal.Add(device);
            device = new ChromeOsDevice();
            device.AnnotatedAssetId = "3462";
            device.AnnotatedLocation = @"USA \ New York \ Chelsea Office \ Ground Floor";
            device.AnnotatedUser = "";
            device.BootMode = "Verified";
            device.DeviceId = "CC06C89D-1E93-4E92-8DD2-EF43AD0A1775";
            device.ETag = "&#x26;quot;T7GAX8565CD7DUU52NT76KQFNRP/BXUUQ794ECSABWPCREB2BUTDYP4&#x26;quot;";
            device.EthernetMacAddress = "";
            device.FirmwareVersion = "Google_Nautilus.10431.94.0";
            device.Kind = "admin#directory#chromeosdevice";
            device.LastEnrollmentTimeRaw = "2019-09-15T14:18:15.599Z";
            device.LastEnrollmentTime = DateTime.Parse("9/15/2019");
            device.LastSyncRaw = "2019-10-13T13:03:47.183Z";
            device.LastSync = DateTime.Parse("10/13/2019");
            device.MacAddress = "77C4FBBD131E";
            device.Meid = "";
            device.Model = "Samsung Chromebook Plus (V2)";
            device.Notes = "notes 6, many notes";
            device.OrderNumber = "";
            device.OrgUnitPath = "/Staff/School1/School1 Stock";
            device.OsVersion = "76.0.3809.136";
            device.PlatformVersion = "12239.92.1 (Official Build) stable-channel nautilus";
            device.SerialNumber = "SNBK7BBY6PBCK7J";
            device.Status = "ACTIVE";
            device.SupportEndDateRaw = "02/02/2021";
            device.SupportEndDate = DateTime.Parse("02/02/2021");
            device.WillAutoRenew = true;
            retVal.Add(device);
            return retVal;
        }

        /// <summary>
        /// Builds a GoogleUserImporter from the rule's directory service and runs Sync with default
        /// parameters. There is no null check on importRule here, so a null rule fails at
        /// importRule.ID and the catch below logs it.
        /// </summary>
        public void SyncUsers(ImportRule importRule)
        {
            try
            {
                GoogleUserImporter gImporter = new GoogleUserImporter(SessionDispatcher.Get(importRule.ID), _session, importRule);
                ImportProcessParameters parameters = new ImportProcessParameters();
                gImporter.Sync(parameters);
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
        }

        /// <summary>
        /// Full device sync for one rule: refresh OU choices, import assets, then finalize the
        /// rule. A null rule only writes the start log entry. When parameters is omitted, a fresh
        /// ImportProcessParameters is used.
        /// </summary>
        public void SyncDevices(ImportRule importRule, ImportProcessParameters parameters = null)
        {
            try
            {
                MqEventLog.LogInformation($"Starting to sync devices with Google.", MqEventLog.EventLogLevel.INFO);
                if (importRule != null)
                {
                    // Runs before the asset import so that the Organizational_Unit choice table
                    // already holds the tenant's current OU paths when the importer runs. SyncOUs
                    // swallows its own errors, so a failed OU refresh does not stop the import.
                    SyncOUs(importRule);
                    GoogleAssetImporter importer = new GoogleAssetImporter(SessionDispatcher.Get(importRule.ID), _session, importRule);
                    if(parameters==null)
                    {
                        parameters = new ImportProcessParameters();
                    }
                    importer.Import(parameters);
                    // Reached only after Import returns normally. If Import throws, the catch
                    // below skips finalization.
                    importRule.FinalizeImport(2);
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
        }

        /// <summary>
        /// HttpRequestBase.Params merges query string, form, cookies and server variables, so the
        /// "credential" value may arrive by any of those routes. It is then validated by the string
        /// overload.
        /// </summary>
        public static ExternalLogonInfo GetLogonInfo(HttpRequestBase request)
        {
            String idToken = request.Params["credential"].IfNull();
            return GetLogonInfo(idToken);
        }

        /// <summary>
        /// Returns a fresh ExternalLogonInfo in every case. Its fields are filled only when
        /// IsValidToken succeeds; on an invalid token, a timeout or an exception, the object stays
        /// unpopulated. The log line records only whether a token was present, never its contents.
        /// </summary>
        public static ExternalLogonInfo GetLogonInfo(String token)
        {
            var retVal = new ExternalLogonInfo();
            try
            {
                MqEventLog.LogInformation("GetLogonInfo. token is :" + (string.IsNullOrEmpty(token) ? "empty" : "provided"), MqEventLog.EventLogLevel.INFO);
                GoogleJsonWebSignature.Payload payload = null;
                if (IsValidToken(token,ref payload))
                {
                    MqEventLog.LogInformation("GetLogonInfo. token is valid. User ID:" + payload.Subject, MqEventLog.EventLogLevel.INFO);
                    // The verified email becomes both the logon user name and the account user
                    // name and email. The token subject becomes ExternalID, linking the account to
                    // the Google identity.
                    retVal.UserName = payload.Email;
                    retVal.UserAccount.UserName = retVal.UserName;
                    retVal.UserAccount.Email = payload.Email;
                    retVal.UserAccount.FirstName = payload.GivenName;
                    retVal.UserAccount.LastName = payload.FamilyName;
                    retVal.UserAccount.PictureURL = payload.Picture;
                    retVal.UserAccount.ExternalID = payload.Subject;
                    retVal.UserAccount.Authentication = 99;
                    // Replaces any group list with the single built-in Employees group, so every
                    // Google sign-in starts with that membership only.
                    retVal.UserAccount.Groups = new string[] { UserGroup.BuiltinGroups.Employees.Name };
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
            return retVal;
        }
        /// <summary>
        /// Verifies the token's signature, issuer and audience with
        /// JsonWebSignature.VerifySignedTokenAsync and blocks up to MAX_WAITING for the result. It
        /// returns true and sets payload only on success. On a timeout, payload keeps its incoming
        /// value and the method returns false.
        /// </summary>
        public static bool IsValidToken(string token,ref GoogleJsonWebSignature.Payload payload)
        {
            bool retVal = false;
            try
            {
                GoogleJsonWebSignature.ValidationSettings settings = new GoogleJsonWebSignature.ValidationSettings();
                System.Threading.Tasks.Task<GoogleJsonWebSignature.Payload> validPayloadTask;
                settings.Audience = new List<string>() { GlobalVariables.Get(GLOBAL_GOOGLE_CLIENTID) };
                var options = new SignedTokenVerificationOptions { CertificatesUrl = ServiceCensusCore.GoogleOfflineAuthCodeFlow.Url(GoogleAuthConsts.JsonWebKeySetUrl, "oauth2/v3/certs") };
                // Google ID tokens can carry the issuer with or without the https scheme, so both
                // forms are trusted.
                options.TrustedIssuers.Add("https://accounts.google.com");
                options.TrustedIssuers.Add("accounts.google.com");
                // The audience must equal the client ID from GlobalVariables. A token issued for
                // any other client fails verification.
                options.TrustedAudiences.Add(GlobalVariables.Get(GLOBAL_GOOGLE_CLIENTID));
                validPayloadTask = JsonWebSignature.VerifySignedTokenAsync<GoogleJsonWebSignature.Payload>(token, options);
                // A rejected token faults the task. Wait then throws an AggregateException, which
                // the catch logs, and retVal stays false. A false return from Wait means only that
                // the 60-second limit passed.
                if (validPayloadTask.Wait(MAX_WAITING))
                {
                    MqEventLog.LogInformation("token validated with result:" + validPayloadTask.Result);
                    payload = validPayloadTask.Result;
                    retVal = true;
                }
                else
                {
                    retVal = false;
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
            return retVal;
        }

        /// <summary>
        /// Moves an asset's Google device only if the record is in query 95 of its project;
        /// otherwise it returns false without contacting Google. The Google device ID is taken from
        /// the asset's ExternalID field.
        /// </summary>
        public bool UpdateOU(DtsRecord asset, string newOU, ImportRule importRule)
        {
           bool retVal = false;
            VNQuery deviceQuery = asset.Project.Queries.Get(95);
            if (asset.InQuery(deviceQuery))
            {
                var deviceID = asset.GetFieldValueS(Asset.DtsFields.ExternalID);
                retVal = UpdateOU(deviceID, newOU, importRule);
            }
            return retVal;
        }

        /// <summary>
        /// Sends a MoveDevicesToOu request for a single device ID into newOU under the rule's
        /// tenant. It returns true only when the response string is null or empty; any returned
        /// text is logged as an error. A null rule returns false after the attempt has already been
        /// logged.
        /// </summary>
        public bool UpdateOU(string deviceID, string newOU, ImportRule importRule)
        {
            bool retVal = false;
            MqEventLog.LogInformation("Directory Service opened, moving device:" + deviceID + " to OU:" + newOU, MqEventLog.EventLogLevel.INFO);
            try
            {
                if (importRule != null)
                {
                    var moveRequest = new ChromeOsMoveDevicesToOu();
                    moveRequest.DeviceIds = new[] { deviceID };
                    ChromeosdevicesResource.MoveDevicesToOuRequest request = SessionDispatcher.Get(importRule.ID).Chromeosdevices.MoveDevicesToOu(moveRequest, importRule.TenantID, newOU);
                    var response = request.Execute();
                    // The move call answers with an empty body on success, so any non-empty text
                    // is treated as a failure message.
                    if (string.IsNullOrEmpty(response))
                    {
                        retVal = true;
                    }
                    else
                    { MqEventLog.LogError("Error: " + response); }
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
            return retVal;
        }
        /// <summary>
        /// Lists every org unit of the rule's tenant and mirrors their paths into the choice table
        /// of the Assets project's Organizational_Unit field. Matching is by full path, for example
        /// "/Staff/School1/School1 Staff". A missing path is added as a new choice, and an existing
        /// one gets its imported timestamp refreshed. Choices are never removed here.
        /// </summary>
        public void SyncOUs(ImportRule importRule)
        {
            try
            {
                if (importRule != null)
                {
                    importRule.Logger.LogInformation("Starting to synchronize OUs for tenant ID:" + importRule.TenantID + " at " + DateTime.Now, MqEventLog.EventLogLevel.INFO);

                    OrgunitsResource.ListRequest request = SessionDispatcher.Get(importRule.ID).Orgunits.List(importRule.TenantID);
                    // All requests org units at every depth, not just the direct children of the
                    // root.
                    request.Type = OrgunitsResource.ListRequest.TypeEnum.All;
                    OrgUnits allOrgUnits = request.Execute();
                    IList<OrgUnit> BUs = allOrgUnits.OrganizationUnits;
                    Field oUField = _session.Projects.Get(VNProject.ProjTemplate.Assets).Fields.GetField(Asset.DtsFields.Organizational_Unit);
                    ChoiceTable ogtTable = oUField.ChoiceValues;
                    foreach (var bu in BUs)
                    {
                        var OU = bu.OrgUnitPath;
                        var OUChoice = ogtTable.GetChoice(OU);
                        if (OUChoice == null)
                        {
                            ogtTable.AddChoiceToDB(OU);
                        }
                        else
                        {
                            OUChoice.SetImportedTS(ogtTable);
                        }
                    }

                }
            }
            catch (System.Exception ex)
            { MqEventLog.LogError(ex); }
        }
 
        #endregion

        #region Authentication...

        /// <summary>
        /// Copies the ENABLE_GSUITE setting into GlobalVariables as an int, whatever its value.
        /// Only when it is YES does it load the enabled Google user-import rules and store the
        /// client ID of each rule that syncs users. With several such rules, each Set overwrites
        /// the last, so the final rule in the list wins. When the setting is not YES, the stored
        /// client ID is left as it was.
        /// </summary>
        public void ConfigureAuthentication()
        {
            try
            {
                YesNo.Values EnableGsuite = _session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.ENABLE_GSUITE);
                MqEventLog.LogInformation($"Initializing Authentication in VIZOR via Google. Should enable?:{EnableGsuite}", MqEventLog.EventLogLevel.INFO);
                GlobalVariables.Set(ConfigurationItemManager.Setting.ENABLE_GSUITE.ToString(), (int)EnableGsuite);
                if (EnableGsuite == YesNo.Values.YES)
                {
                    List<ImportRule> rules = ImportRuleCollection.LoadEnabled(ImportEntityType.USERS, SourceSystemType.GOOGLE, _session);
                    if (rules != null)
                    {
                        foreach (ImportRule rule in rules)
                        {
                            if (rule.SyncUsers)
                            {
                                MqEventLog.LogInformation($"GSuiteClient.Startup Initializing Auth with params tenantId:{rule.ClientID}", MqEventLog.EventLogLevel.INFO);
                                GlobalVariables.Set(GLOBAL_GOOGLE_CLIENTID, rule.ClientID);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
        }
        /// <summary>
        /// Clears cached credentials before reconfiguring. This means the client ID and enable flag
        /// are re-read from current settings and tokens are renewed on the next session.
        /// </summary>
        public void Reset(int integrationRecID)
        {
            try
            {
                ClearCachedSecurity(integrationRecID);
                ConfigureAuthentication();
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }

        }
        /// <summary>
        /// Clears the stored token for one integration and drops its cached flow. It prefers the
        /// data store of the cached flow, so the instance the live flow uses is the one cleared;
        /// otherwise it opens a new GSuiteDataStore for the same ID. The cast assumes the flow's
        /// DataStore is a GSuiteDataStore. Any other type throws, is caught, and skips both
        /// clearing steps.
        /// </summary>
        private void ClearCachedSecurity(int integrationRecID)
        {
            GSuiteDataStore dataStore = null;
            try
            {
                if (ServiceCensusCore.AuthResources.GoogleAppFlowMetadataList != null)
                {
                    var oldFlow = ServiceCensusCore.AuthResources.GetFlowData(integrationRecID, "", "");
                    if (oldFlow != null)
                    {
                        dataStore = (GSuiteDataStore)oldFlow.Flow.DataStore;
                    }
                }
                if (dataStore == null)
                {
                    dataStore = new GSuiteDataStore(integrationRecID);
                }
                if (dataStore != null)
                {
                    dataStore.ClearToken();
                }
                // Dropping the flow data after clearing the token forces the next session to build
                // a new flow, instead of reusing one that still holds credentials in memory.
                ServiceCensusCore.AuthResources.ClearFlowData(integrationRecID);
                MqEventLog.LogInformation("Cleared credentials for integration:" + integrationRecID, MqEventLog.EventLogLevel.INFO);
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
        }

        #endregion

        #region Import Export device data...

        /// <summary>
        /// Builds a name from the range and a random suffix. Random.Next's upper bound is
        /// exclusive, so the suffix runs from 100000 to 999998. For example, GetFileName(0, 99)
        /// might give "ChromeOSDevices.xml_0-99_523817.xml".
        /// </summary>
        private string GetFileName(int startRange, int EndRange)
        {
            Random rnd = new Random();
            var retVal = CHROMEBOOK_IMPORT_FILE + "_" + startRange + "-" + EndRange + "_" + rnd.Next(100000, 999999) + ".xml";
            return retVal;
        }
        /// <summary>
        /// Reads the LostOU field from the rule's record. It returns an empty string when the read
        /// throws, including for a null rule.
        /// </summary>
        public string LostOU(ImportRule importRule)
        {
            var retVal = "";
            try
            {
                retVal = importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.LostOU);
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
            return retVal;
        }

        #endregion

        #region Even Log changes back to Google...



        /// <summary>
        /// Pushes asset tag, notes, location and allocated user of an asset back to its Google
        /// device. The rule is taken from the stored record's IntegrationSource field, not from the
        /// request, and the record must be in query 95. It returns true only when Google returns
        /// the updated device. A missing record, a record outside the query, or an unknown rule all
        /// return false without a call.
        /// </summary>
        public bool UpdateDevice(AssetRequest asset)
        {
            bool retVal = false;
            MqEventLog.LogInformation("Device with Google id:" + asset.ExternalID, MqEventLog.EventLogLevel.INFO);
            try
            {
                var project = _session.Projects.Get(VNProject.ProjTemplate.Assets);
                var assetRecord = project.Records.GetRecord(asset.ID, false);
                if (assetRecord != null)
                {
                    var ruleID = assetRecord.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                    VNQuery deviceQuery = project.Queries.Get(95);
                    if (assetRecord.InQuery(deviceQuery))
                    {
                        ImportRule importRule = ImportRuleCollection.Get(ruleID, _session);
                        if (importRule != null)
                        {
                            var deviceToUpdate = ConvertToDevice(asset, importRule);
                            var directoryService = SessionDispatcher.Get(ruleID);
                            // The device ID passed in the URL comes from the converted device,
                            // which copies it from asset.ExternalID.
                            var device = directoryService.Chromeosdevices.Update(deviceToUpdate, importRule.TenantID, deviceToUpdate.DeviceId);
                            deviceToUpdate = device.Execute();
                            if (deviceToUpdate != null)
                            {
                                retVal = true;
                            }
                            else
                            {
                                MqEventLog.LogError("Updating device failed");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
            return retVal;
        }

        /// <summary>
        /// Builds a partial ChromeOsDevice holding only the device ID, asset tag, notes, and, when
        /// present, location and user. Location is stored as a choice ID locally but sent to Google
        /// as the choice name. A value of -5555 in Location or AllocatedToPerson leaves the
        /// matching Google field unset.
        /// </summary>
        private ChromeOsDevice ConvertToDevice(AssetRequest asset, ImportRule importRule)
        {
            ChromeOsDevice retVal = new ChromeOsDevice();
            retVal.DeviceId = asset.ExternalID;
            retVal.AnnotatedAssetId = asset.AssetTag;
            retVal.Notes = asset.Notes;
            //Google requires location to be a string
            var clientProject = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            if (asset.Location != -5555)
            {
                MqEventLog.LogInformation("Converting location id:" + asset.Location, MqEventLog.EventLogLevel.INFO);
                var gLocation = clientProject.Fields.ConvertToChoiceName(Asset.DtsFields.Location, asset.Location);
               // An ID that converts to an empty name leaves AnnotatedLocation unset rather than
               // sending a blank string.
               if(!string.IsNullOrEmpty(gLocation))
                {
                    MqEventLog.LogInformation("Converted location id:" + asset.Location +" to :"+ gLocation, MqEventLog.EventLogLevel.INFO);
                    retVal.AnnotatedLocation = gLocation;
                }
            }
            if (asset.AllocatedToPerson != -5555)
            {
                MqEventLog.LogInformation("Converting allocated person id:" + asset.AllocatedToPerson, MqEventLog.EventLogLevel.INFO);
                var user = _session.UserAccounts.Get(asset.AllocatedToPerson);
                // The rule's UserFieldToMap names which users-project field supplies the Google
                // user value. When it is blank or the named field is not found, Email_1 is used.
                // For example, an empty UserFieldToMap sends the allocated user's Email_1 as
                // AnnotatedUser.
                var sharedBy = importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.UserFieldToMap);
                Field field = null;
                if (!string.IsNullOrEmpty(sharedBy))
                {
                    field = _session.Projects.GetUsersProject().Fields.GetField(sharedBy, true);
                }
                if (field == null)
                {
                    field = _session.Projects.GetUsersProject().Fields.GetField(UserAccount.DtsFields.Email_1);
                }
                var gPerson = user.DtsRecUser.GetFieldValue(field).IfNull();
                MqEventLog.LogInformation("Converted allocated person id:" + asset.AllocatedToPerson + " to :" + gPerson, MqEventLog.EventLogLevel.INFO);
                retVal.AnnotatedUser = gPerson;
            }
            return retVal;

        }

        /// <summary>
        /// Runs pending device actions for every integration record of cloud type with the GSuite
        /// Chromebooks source. Each record ID is used directly as an import rule ID, and IDs with
        /// no matching rule are skipped. A fresh GoogleDeviceActionExecuter gets the current
        /// request URL, so the controller must carry a live Request.
        /// </summary>
        public bool ExecutePendingActions(Controller controller)
        {
            bool retVal = false;
            try
            {
                var project = _session.Projects.Get(VNProject.ProjTemplate.Assets);
                var ids = GetIntegrationIDs(_session);
                foreach (var id in ids)
                {
                    var importRule = ImportRuleCollection.Get(id, _session);
                    if (importRule != null)
                    {
                        var actionExecuter = new ServiceCensusCore.GoogleDeviceActionExecuter(this, _session);
                        actionExecuter.ExecutePendingActions(controller.Request.Url, importRule, project);
                    }
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
            return retVal;
        }

        #endregion

        #region Helpers...

        /// <summary>
        /// Queries the IntegrationInfo project for records filtered on Type CLOUD and SourceType
        /// GSUITE_CHROMEBOOKS, and returns their record IDs. ExecutePendingActions treats these IDs
        /// as import rule IDs.
        /// </summary>
        public static int[] GetIntegrationIDs(MqCensusSessionCore session)
        {
            var project = session.Projects.Get(VNProject.ProjTemplate.IntegrationInfo);
            CyneZo.SQLStatementBuilder sql = new CyneZo.SQLStatementBuilder();
            sql.AddEqualCondition(ConfigurationItem.DtsFields.Type, (int)ConfigurationItem.IntegrationType.CLOUD);
            sql.AddEqualCondition(ConfigurationItem.DtsFields.SourceType, (int)ConfigurationItem.IntegrationSyncSource.GSUITE_CHROMEBOOKS);
            return project.Records.GetIDs(sql);
        }

        /// <summary>
        /// Uploads a local file to Drive using the same credentials and application name as the
        /// rule's directory service. A missing source file does nothing. Being async void, the
        /// method returns to its caller at the first await and cannot be awaited, so the outcome is
        /// visible only in the log.
        /// </summary>
        public async void UploadFile(ImportRule importRule,string sourceFilePath,string gParentFolderID)
        {
            var log = "Uploading file " + sourceFilePath + " to Google folder: " + gParentFolderID;
            try
            {
                if (File.Exists(sourceFilePath))
                {
                    var sessionService = SessionDispatcher.Get(importRule.ID);
                    var service = new DriveService(new BaseClientService.Initializer
                    {
                        HttpClientInitializer = sessionService.HttpClientInitializer,
                        ApplicationName = sessionService.ApplicationName
                    });
                    var googleFile = new Google.Apis.Drive.v3.Data.File
                    {
                        Name = Path.GetFileName(sourceFilePath)
                    };
                    // Without a parent folder ID, no Parents are set, and Drive places the file in
                    // the authenticated account's root.
                    if (!String.IsNullOrWhiteSpace(gParentFolderID))
                    {
                        googleFile.Parents = new List<string> { gParentFolderID };
                    }
                    string FileId;
                    using (var fsSource = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
                    {
                        var request = service.Files.Create(googleFile, fsSource, "");
                        // "*" asks Drive to return every field of the created file, so
                        // ResponseBody carries the Id read below.
                        request.Fields = "*";
                        var results = await request.UploadAsync();


                        if (results.Status == UploadStatus.Failed)
                        {
                            MqEventLog.LogError(log + "\n" + results.Exception.Message);
                        }
                        // After a failed upload, ResponseBody is null and FileId ends up null. The
                        // null-conditional keeps this from throwing.
                        FileId = request.ResponseBody?.Id;

                    }
                    log += "Uploaded file.Id" + FileId;
                    MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.INFO_DETAIL);
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }


        }
        /// <summary>
        /// Lists only the first page of at most 10 Drive files visible to the rule's credentials
        /// and logs their names and IDs; no file content is fetched. nextPageToken is requested but
        /// not followed. Unlike most methods here, this one has no catch, so API errors reach the
        /// caller.
        /// </summary>
        public void DownloadFiles(ImportRule importRule)
        {
            var service = SessionDispatcher.Get(importRule.ID);
            var sessionService = new DriveService(new BaseClientService.Initializer
            {
                HttpClientInitializer = service.HttpClientInitializer,
                ApplicationName = service.ApplicationName
            });
            FilesResource.ListRequest listRequest = sessionService.Files.List();
            listRequest.PageSize = 10;
            listRequest.Fields = "nextPageToken, files(id, name)";
            IList<Google.Apis.Drive.v3.Data.File> files = listRequest.Execute().Files;
            string log = "Files:";
            if (files != null && files.Count > 0)
            {
                foreach (var file in files)
                {
                    log = log + file.Name + " " + file.Id;
                }
            }
            else
            {
                log += "No files found.";
            }
            MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.INFO_DETAIL);
        }

        /// <summary>
        /// Hands this client to GoogleAssetImporter.UpdateDevicesInGoogle, with an importer built
        /// from the rule's directory service. A null rule does nothing.
        /// </summary>
        public void UpdateDevicesInGoogle(ImportRule importRule)
        {
            try
            {
                if (importRule != null)
                {
                    GoogleAssetImporter importer = new GoogleAssetImporter(SessionDispatcher.Get(importRule.ID), _session, importRule);
                    importer.UpdateDevicesInGoogle(this);
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
        }

        #endregion

        #region Company Connector interface implementation....

        /// <summary>
        /// Opens a Google session for the rule that imported the given asset. The response defaults
        /// to a failure with a redirect to the NotEnabled page. It is replaced only when the
        /// dispatcher's task finishes within MAX_WAITING. The out parameters are assigned as they
        /// are resolved, so after an exception asset may be set while importRule is still null.
        /// </summary>
        internal StandardResponse OpenSession(int assetID, out ImportRule importRule,out Asset asset, Controller controller)
        {
            importRule = null;
            asset = null;
            StandardResponse retVal = new StandardResponse() { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm" };
            try
            {
                var assetDTS = _session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(assetID, false);
                asset = new Asset(assetDTS);
                int ruleID = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                importRule = ImportRuleCollection.Get(ruleID, _session);
                var fetchSessionTask = SessionDispatcher.OpenSession(importRule, controller);
                if (fetchSessionTask.Wait(MAX_WAITING))
                {
                    retVal = fetchSessionTask.Result;
                }
            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
            return retVal;
        }
        /// <summary>
        /// Narrows the rule's import to a single device by temporarily appending "
        /// id:&lt;serial&gt;" to Source_Filter_2, running SyncDevices, and restoring the original
        /// filter. For example, an empty filter and serial "ABC123" give " id:ABC123" during the
        /// sync. Because SyncDevices catches its own exceptions, the restore still runs when the
        /// import fails.
        /// </summary>
        public void SyncDevice(AssetBase asset, ImportRule importRule)
        {
            try
            {
                var existingSourceFilter2 = importRule.Source_Filter_2;
                var sourceFilter2 = existingSourceFilter2;
                // A blank serial on the incoming asset is replaced by the serial stored on the
                // saved asset record with the same ID, so the filter targets the right device.
                if(string.IsNullOrWhiteSpace(asset.SerialNumber.Trim()))
                {
                    var correspondingAsset = new Asset(_session.Projects.Get(VNProject.ProjTemplate.Assets), asset.ID);
                    asset.SerialNumber = correspondingAsset.SerialNumber;
                }
                sourceFilter2 += " id:" + asset.SerialNumber;
                importRule.Source_Filter_2 = sourceFilter2;
                    importRule.Logger.LogInformation("Synchronizing with Google: asset " + asset.ID + " with SN:" + asset.SerialNumber);
                    SyncDevices(importRule);
                importRule.Source_Filter_2 = existingSourceFilter2;

            }
            catch (Exception ex)
            { MqEventLog.LogError(ex); }
        }
        #endregion
    }
}
