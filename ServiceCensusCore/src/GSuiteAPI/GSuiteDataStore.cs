using Google.Apis.Util.Store;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GSuiteAPI
{
    /// <summary>FOR IMPLEMENTING ACCESS TOKEN PERSISTENCY IN THE GOOGLE CONFIG RECORD
    /// This data store receives the stored value in a Data differentiated by its keys and not by its length.
    /// ClientToken is prefixed by "oauth_"
    /// Values whose key is not prefixed by "oauth_" are also saved in the configuration record of the integration.
    /// </summary>
    public class GSuiteDataStore : IDataStore
    {
        int _integrationRecID;

        /// <summary>Constructor, initiates the credential list
        /// </summary>
        public GSuiteDataStore(int integrationRecID)
        {
            MqEventLog.LogInformation("GSuiteDataStore.GSuiteDataStore being created.", MqEventLog.EventLogLevel.Minimum);

            if (SessionGsuite.Credentials == null)
            {
                SessionGsuite.Credentials = new System.Collections.Generic.List<Item>();
            }
            _integrationRecID = integrationRecID;
        }

        /// <summary> Clears all values in data store asynchronously. </summary>
        public async Task ClearAsync()
        {
            MqEventLog.LogInformation("GSuiteDataStore.ClearAsync: ", MqEventLog.EventLogLevel.Minimum);

            await Task.Run(() =>
            {
                SessionGsuite.Credentials = null;
                SessionGsuite.Credentials = new System.Collections.Generic.List<Item>();
            }
            );
        }

        /// <summary> Asynchronously deletes a specific value by key
        /// </summary>
        public async Task DeleteAsync<T>(string key)
        {
            MqEventLog.LogInformation("GSuiteDataStore.DeleteAsync: " + key, MqEventLog.EventLogLevel.Minimum);

            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("Key MUST have a value");
            }

            await Task.Run(() =>
            {
                Item item = SessionGsuite.Credentials.Where(y => y.Key == key).FirstOrDefault();
                // When no item matches, item is null. List.Remove then finds nothing and returns
                // false without throwing.
                SessionGsuite.Credentials.Remove(item);
                // The copy in the record goes too, as StoreAsync keeps one for such keys.
                if (!key.Contains("oauth_"))
                {
                    SaveTokenToDB("");
                }
            }
            );
        }

        /// <summary>
        /// Asynchronously returns the stored value for the given key
        /// </summary>
        public Task<T> GetAsync<T>(string key)
        {
            T res = default(T);

            try
            {
                MqEventLog.LogInformation("GSuiteDataStore.GetAsync: external key:" + key, MqEventLog.EventLogLevel.Minimum);

                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentException("Key MUST have a value");
                }

                Item item = SessionGsuite.Credentials.Where(x => x.Key == key).FirstOrDefault();

                if (item != null)  //if it has key for any of its access token elements
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, value found for key: " + key, MqEventLog.EventLogLevel.Minimum);
                    res = item != null ? JsonConvert.DeserializeObject<T>(item.Value) : default(T);
                }
                else
                {
                    MqEventLog.LogInformation("GSuiteDataStore.GetAsync, no entry found for key: " + key, MqEventLog.EventLogLevel.Minimum);
                    string Token = null;
                    // Only keys without "oauth_" anywhere in them fall back to the configuration
                    // record. Keys containing "oauth_" that are missing from the session return
                    // default(T).
                    if (!key.Contains("oauth_"))
                    {
                        Token = GetTokenFromDB(_integrationRecID);

                        if (!string.IsNullOrEmpty(Token))
                        {
                            res = JsonConvert.DeserializeObject<T>(Token);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                throw;
            }

            // All lookups, including the database read, run synchronously on the caller's thread.
            // The returned task is already completed.
            return Task.FromResult<T>(res);
        }

        /// <summary>
        /// Asynchronously stores the given value for the given key (replacing any existing value). 
        /// </summary>
        public async Task StoreAsync<T>(string key, T value)
        {
            await Task.Run(() =>
            {
                try
                {
                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, key: " + key, MqEventLog.EventLogLevel.Minimum);

                    // The value is stored as JSON, because GetAsync deserializes both session
                    // items and the database field with JsonConvert into the requested T.
                    var serializeValue = JsonConvert.SerializeObject(value);

                    MqEventLog.LogInformation("GSuiteDataStore.StoreAsync, storing value in key: " + key, MqEventLog.EventLogLevel.Minimum);

                    // SingleOrDefault throws if two items share a key. This method adds a key only
                    // when it is absent, so each key appears at most once.
                    Item existingItem = SessionGsuite.Credentials.SingleOrDefault(x => x.Key == key);

                    if (existingItem == null)
                    {
                        SessionGsuite.Credentials.Add(new Item() { Key = key, Value = serializeValue });
                    }

                    else
                    {
                        existingItem.Value = serializeValue;
                    }

                    // This matches the lookup rule in GetAsync. Only keys without "oauth_" are
                    // persisted, so only they can be read back from the database after the session
                    // list is reset.
                    if (!key.Contains("oauth_")) //if its not a refresh and access token
                    {
                        SaveTokenToDB(serializeValue);
                    }
                }
                catch (Exception excep)
                {
                    MqEventLog.LogError(excep);
                    MqEventLog.LogError("GSuiteDataStore.StoreAsync:" + (excep.InnerException != null ? excep.InnerException.Message : excep.Message));
                    throw excep;
                }
            }
            );
        }


        /// <summary>
        /// Clears the tokens from the session list and from the DB
        /// </summary>
        public void ClearToken()
        {
            MqEventLog.LogInformation("GSuiteDataStore.ClearToken for integration:" + _integrationRecID, MqEventLog.EventLogLevel.Normal);

            // The session list is emptied first. Writing an empty string to the record then makes
            // later database lookups return default(T).
            SessionGsuite.Credentials = null;
            SessionGsuite.Credentials = new System.Collections.Generic.List<Item>();

            //also clear the DB 
            SaveTokenToDB("");        //save a blank
        }

        /// <summary>
        /// Gets the token from the portal DB
        /// </summary>
        string GetTokenFromDB(int integrationRecordID)
        {
            string DBToken = "";
            ImportRule vnD=null;

            try
            {
                MqCensusSessionCore vnS = new MqCensusSessionCore();
                VNLogonInfoFile vnLog = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                vnS.OpenTrustedSession(vnLog.User, vnLog.CenSessionFile, MqCenCore.Database.AuthenticationCode);
                // A record ID of 0 means no specific integration, so the first Gsuite
                // configuration rule is read instead.
                if (integrationRecordID != 0)
                {
                    vnD = ImportRuleCollection.Get(integrationRecordID, vnS);
                }
                else
                {
                    vnD = ImportRuleCollection.GetFirst(ImportRule.ImportEntityType.Configuration, ImportRule.SourceSystemType.Gsuite, vnS);
                }
                
                if ( vnD !=null )
                {
                    DBToken = MqUtilsNET.MqCenUtils.IfNull(vnD.DtsRecord.GetFieldValue(ConfigurationItem.DtsFields.Configuration.ID));
                    MqEventLog.LogInformation("GSuiteDataStore.GetTokenFromDB, value retrieved", MqEventLog.EventLogLevel.Minimum);
                    
                }
                vnS.CloseSession();
                
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed. The method then returns an empty string, and
                // GetAsync treats that as no token and returns default(T).
                MqEventLog.LogError(ex);
            }
            return DBToken;
        }

        /// <summary>
        /// Saves the token in the configuration record of the integration
        /// </summary>
        bool SaveTokenToDB(string token)
        {
            bool bSuccess = false;
            try
            {
                MqEventLog.LogInformation("Updating the Google config token", MqEventLog.EventLogLevel.Minimum);
                MqCensusSessionCore vnS = new MqCensusSessionCore();
                VNLogonInfoFile vnLog = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                vnS.OpenTrustedSession(vnLog.User, vnLog.CenSessionFile, MqCenCore.Database.AuthenticationCode);

                ImportRule vnD = ImportRuleCollection.Get(_integrationRecID, vnS);
                if (vnD != null)
                {
                    FieldValueCollection vFields = new FieldValueCollection(vnS.Projects.Get(VNProject.ProjTemplate.Gsuite));
                    // The token goes into the Configuration field of the integration's record. An
                    // empty string blanks it.
                    vFields.Add(ConfigurationItem.DtsFields.Configuration, token, "");
                    bSuccess = vnD.DtsRecord.Update(vFields, false);
                }
                vnS.CloseSession();
            }
            catch (Exception ex)
            {
                // Errors are logged and the method returns false. StoreAsync and ClearToken do not
                // check the result.
                MqEventLog.LogError(ex);
            }
            return bSuccess;
        }



    }
}
