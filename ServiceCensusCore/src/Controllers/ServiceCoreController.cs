/*
 * Exposes web endpoints that look up, add, update, delete and check assets in or out of project
 * records, and fill XML templates from record data. Most actions get the per-request session from
 * WebSessionProxy.Get(Request), open a project by name or id, work on its Records, and then call
 * WebSessionProxy.OnEndRequest(Request). On an exception, an action logs through MqEventLog and
 * reports failure in an OperationResult that carries error codes. Resource monitor projects get
 * extra steps: audit stamping, allocation rules, asset creation and containers. DeviceMonitor
 * opens and closes its own trusted session instead. GetData builds its XML from per-view SQL
 * templates cached in the shared GlobalState.WebFieldSQLs list.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.Mvc;
using Entities;
using Entities.Common;
using Entities.Request;
using Entities.Response;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using ServiceCensusCore.RequestResponseEntities;
using static ServiceCensusCore.RequestResponseEntities.ResponseEntities;
using CyneZo;

namespace ServiceCensusCore.Controllers
{   
    #region item31361 Base Web Service Class, TTP#40767
    public class ServiceCoreController : Controller
    {
        #region Utility

        /// <summary>
        /// Per-controller profiler; among the actions below, only UpdateFields starts, stops and
        /// finishes it.
        /// </summary>
        private Profiler _profiler;
        public ServiceCoreController()
        {
            _profiler = new Profiler();
        }

        #endregion


        #region Monitor Info

        [HttpPost]
        [Route("Resources/FindRecordsByLocation")]
        public ActionResult FindRecordsByLocation(FindIdRequest request)
        {
            // Starts as a default result; on the valid path it is replaced by the finder's result
            // only for resource monitor projects, so other templates get this default back
            // unchanged.
            OperationResult<FindIdResponse> result = new OperationResult<FindIdResponse>();
            var myFieldValue = new Dictionary<string, string>();
            try
            {                
                // Validation runs again in the else branch to collect its messages, so a failing
                // request is validated twice.
                if(request.Validate().IsOk)
                { 
                    MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                    VNProject proj = sess.OpenProject(request.ProjectName, false);
                    FieldValueCollection vals = new FieldValueCollection(proj);
                    if (proj.TemplateID == VNProject.ProjTemplate.ResourceMonitor)
                    {
                        // Every record the location search returns gets only this LastAudit value
                        // written, set to the server's current time, so a location lookup also
                        // marks the found assets as audited.
                        vals.Add(Asset.DtsFields.LastAudit, System.DateTime.Now, "");

                        VNIssueFinder finder = new VNIssueFinder();
                        finder.Initialize(sess.CenSessionApp);
                        // The finder receives the whole request and returns an OperationResult
                        // whose Data.IdCollection lists the matched record ids used below.
                        result = finder.FindRecordByLocation(request);

                        foreach (object lrecId in result.Data.IdCollection)
                        {
                            // Each boxed id is passed through MqCenUtils.IfNullL to get the value
                            // GetRecord takes before the record is loaded and updated.
                            var prec = proj.Records.GetRecord(MqCenUtils.IfNullL(lrecId), false);
                            prec.Update(vals);
                        }
                    }
                    // Closes the session's request work only after all matched records have been
                    // updated.
                    WebSessionProxy.OnEndRequest(Request);
                } 
                else
                {
                    // An invalid request fails with ErrorId.Unkown and the validator's messages,
                    // without opening a session.
                    result.Result = false;
                    result.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.Unkown, request.Validate().Messages);
                }

            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.Unkown, exc.Message);
            }

            // AllowGet lets the JsonResult serialize the OperationResult even when the request
            // arrives as a GET.
            return Json(result, JsonRequestBehavior.AllowGet);
        }

      

        [HttpPost]
        public ActionResult GetID(string project, FindDtsRecordRequest request)
        {
            OperationResult<int> result = new OperationResult<int>();
            try
            {
                MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                VNProject proj = sess.OpenProject(project, false);

                // The project comes from the separate project argument, while the view, search
                // fields, match key and extra where clause all come from the request body; the
                // single id found becomes Data.
                int i = proj.Records.GetID(request.ViewID, request.SearchInFields, request.MatchKey, request.AdditionalWhere);
                result.Result = true;
                result.Data = i;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.Unkown, exc.Message);
            }
            // Without AllowGet, this JsonResult refuses GET requests, which matches the HttpPost
            // attribute.
            return Json(result);
        }

        [HttpPost]
        /// <summary>
        /// IDocInfo: Updating existing assets using web service should be possible #31434
        /// Return a JSON result with if the request has been executed correctly.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string UpdateFields(DTSRecordsRequest request)
        {
            // The profiler measures everything up to the Stop call after the catch block,
            // including failed runs.
            _profiler.Start("ServiceCoreController.UpdateFields");

            OperationResult<string> result = new OperationResult<string>();
            try
            {
                // Result starts true and is cleared only by an update message, a missing record or
                // an exception; the multi-record path never clears it without an exception.
                result.Result = true;
                MqEventLog.LogInformation("Updating records with request:" + VNString.JSON_Serialize(request), MqEventLog.EventLogLevel.CustomOption2);
                MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                VNProject proj = sess.OpenProject(request.ProjectID, false);


                // FieldValuesToSave gives the project-bound collection that the request's field
                // values are added to after logging.
                var vals = proj.FieldValuesToSave();

                // Logs the request a second time when the current level is exactly CustomOption2,
                // which the earlier call already logs at.
                if (MqEventLog.CurrentLogLevel == MqEventLog.EventLogLevel.CustomOption2)
                {
                    MqEventLog.LogInformation("Request:" + VNString.JSON_Serialize(request), MqEventLog.EventLogLevel.CustomOption2);
                }


                vals.Add(request.FieldValues);

                // A single id goes through the record object so its UpdateResults message can be
                // reported; any other count uses the bulk update, which returns no per-record
                // outcome. For example, [42] takes this branch and [42, 43] takes the bulk path.
                if (request.RecordIDs.Count == 1)
                {
                    var dtsRecord = proj.Records.GetRecord(request.RecordIDs[0], false);
                    if (dtsRecord != null)
                    {
                        UpdatableDtsRecord.UpdateResults rs;
                        // rs carries any message produced by the update; a non-empty message fails
                        // the result and is copied into the message, key and key name of one
                        // UpdateRecord error code.
                        dtsRecord.Update(vals, true, true, out rs);
                        if (rs != null && !string.IsNullOrEmpty(rs.Message))
                        {
                            result.Result = false;
                            result.ErrorCodes = new[]
                            {
                                new ErrorCode
                                {
                                    ErrorId = ErrorId.UpdateRecord,
                                    ErrorMessage = rs.Message,
                                    Key = rs.Message,
                                    KeyName = rs.Message
                                }
                            };
                        }
                    }
                    else
                    {
                        // An id with no record yields a NoMatchFound error code whose text fields
                        // all read "Undefined".
                        result.Result = false;
                        result.ErrorCodes = new[] { new ErrorCode { ErrorId = ErrorId.NoMatchFound, ErrorMessage = "Undefined", Key = "Undefined", KeyName = "Undefined" } };
                    }
                }
                else
                {
                    // An empty RecordIDs list also lands here, because a count of 0 is not 1, so
                    // an empty array is passed to the bulk update.
                    proj.Records.Update(request.RecordIDs.ToArray(), vals);
                }

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);

                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.UpdateRecord, exc.Message);
            }
            _profiler.Stop();
            _profiler.Finish();
            // Returns the OperationResult already serialized as a JSON string rather than as an
            // ActionResult.
            return result.JSON_Serialize();
        }

        //IDocInfo: Web Service with AddRecord should return added record id- This is internal record Id # 31433
        [HttpPost]
        public int Add(string project, DtsRecordAdd request)
        {
            // Stays 0 unless an allocation assigns a record, so callers get 0 for every failure
            // and no reason with it.
            int id = 0;

            try
            {
                MqEventLog.LogInformation("In Add, proj =" + project, MqEventLog.EventLogLevel.CustomOption2);
                MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                // Unlike most actions, a missing session is checked here; it only logs a warning
                // and the method returns 0.
                if (sess != null)
                {
                    VNProject proj = sess.OpenProject(project, false);
                    FieldValueCollection vals = new FieldValueCollection(proj);
                    vals.Add(request.FieldValues);

                    // For other templates nothing is created or updated and 0 is returned, but the
                    // request is still ended.
                    if (proj.TemplateID == VNProject.ProjTemplate.ResourceMonitor)
                    {
                        // Both AssetType and Allocated_To_Person must be among the submitted
                        // values; a missing one logs a warning listing the submitted field ids.
                        FieldValue assetTypeField = vals.Get(MqCenCore.Asset.DtsFields.AssetType);
                        FieldValue allocatedToPersonField = vals.Get(MqCenCore.Asset.DtsFields.Allocated_To_Person);
                        if (assetTypeField != null)
                        {
                            if (allocatedToPersonField != null)
                            {
                                var allocator = new MqCenCore.AssetAllocator(proj);
                                string reason;
                                // The allocation rule picks a record for the asset type and
                                // person. A positive id means a record was assigned, and all the
                                // submitted values are then written onto that record.
                                id = allocator.AssignBasedOnAllocationRule(
                                    assetTypeField.ValueL,
                                    allocatedToPersonField.ValueL,
                                    true, out reason);
                                if (id > 0)
                                {
                                    var rec = proj.Records.GetRecord(id, false);
                                    rec.Update(vals);
                                }
                            }
                            else
                            {
                                MqEventLog.LogWarning("Add asset failed because there was no allocated to person " +
                                                        vals.ToStringIDs(false));
                            }
                        }
                        else
                        {
                            MqEventLog.LogWarning("Add asset failed because there was no asset type " +
                                                    vals.ToStringIDs(false));
                        }
                    }
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    MqEventLog.LogWarning("ServiceCore.Add failed to get session");
                }
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return id;
        }

        [HttpPost]
        public string AddMultiple(string project, AddAssetItems items)
        {
            // The default result is returned when the session is null or the project is not a
            // resource monitor.
            OperationResult<AddAssetsResponse> result = new OperationResult<AddAssetsResponse>();
            try
            {
                MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                if (sess != null)
                {
                    VNProject proj = sess.OpenProject(project, false);
                    if (proj.TemplateID == VNProject.ProjTemplate.ResourceMonitor)
                    {
                        // The whole batch result, including its per-line errors, comes from
                        // AddAssets.
                        result = AddAssets(proj, items);
                    }
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
                result.Result = false;
            }
            return result.JSON_Serialize();
        }

        /// <summary>
        /// Creates one asset per line of UniqueFieldVals. Result stays true unless some line fails,
        /// and a failing line does not stop the rest.
        /// </summary>
        private OperationResult<AddAssetsResponse> AddAssets(VNProject assetsProject, AddAssetItems assetItems)
        {
            OperationResult<AddAssetsResponse> result = new OperationResult<AddAssetsResponse>();
            result.Data = new AddAssetsResponse();
            result.Result = true;
            try
            {
                var config = new AddAssetConfig(assetsProject.Session);
                config.Load();
                // MultiDtsRecord combines CommonFieldVals with the UniqueFields so that each
                // line's value yields a full field value collection.
                var multiRec = new MultiDtsRecord(assetsProject, assetItems.CommonFieldVals, assetItems.UniqueFields);
                // Splits on "\n" and "\r\n" and drops empty entries. For example, "A1\r\nA2\n\nA3"
                // gives A1, A2 and A3.
                string[] values = assetItems.UniqueFieldVals.Split(new string[] { "\n", "\r\n" }, System.StringSplitOptions.RemoveEmptyEntries);
                foreach (var value in values)
                {
                    FieldValueCollection vals = multiRec.GetFieldValues(value);
                    MqEventLog.LogInformation("Call create asset with " + vals.ToStringIDs(false), MqEventLog.EventLogLevel.CustomOption2);
                    string errMsg;
                    // CreateAsset signals failure only through a non-empty errMsg; the failing raw
                    // line is recorded as FailedVals next to the message.
                    int id = CreateAsset(vals, assetsProject, out errMsg);
                    if (errMsg != "")
                    {
                        result.Result = false;
                        var res = new AddAssetsResponse.AddAssetResult();
                        res.ErrorMsg = errMsg;
                        res.FailedVals = value;
                        // The Errors list is created on the first failure only, so a fully
                        // successful batch leaves Errors null.
                        if (result.Data.Errors == null)
                        {
                            result.Data.Errors = new List<AddAssetsResponse.AddAssetResult>();
                        }
                        result.Data.Errors.Add(res);
                    }
                }
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
                result.Result = false;
            }
            return result;
        }

        private int CreateAsset(FieldValueCollection fieldValues, VNProject assetsProject, out string errorMsg)
        {
            int id = 0;
            errorMsg = "";
            try
            {
                // The AssetTypeFull value is read as text and resolved to a choice id from that
                // field's choice table.
                string assetType = fieldValues.GetValueS(MqCenCore.Asset.DtsFields.AssetTypeFull);
                MqEventLog.LogInformation("assetType=" + assetType, MqEventLog.EventLogLevel.CustomOption2);
                var iAssetType = assetsProject.Fields.ConvertToChoiceID(MqCenCore.Asset.DtsFields.AssetTypeFull, assetType);
                MqEventLog.LogInformation("iAssetType=" + iAssetType, MqEventLog.EventLogLevel.CustomOption2);

                // check to see if the asset type is a known ID aready
                if (iAssetType == ChoiceTable.ID_NotFound
                    && assetType.IsNumeric())
                {
                    iAssetType = MqCenUtils.IfNullL(assetType);
                }

                // Zero or negative means no type was resolved, and no record is created.
                if (iAssetType > 0)
                {
                    var creator = new MqCenCore.AssetCreator(assetsProject);
                    MqCenCore.UpdatableDtsRecord.UpdateResults results;
                    id = creator.Create(iAssetType, fieldValues, out results);
                }
                else
                {
                    errorMsg = "No Asset Type found.";
                }
            }
            catch (System.Exception e)
            {
                MqEventLog.LogError(e);
                // The exception text becomes the error message and id stays 0, so AddAssets
                // records the line as failed.
                errorMsg = e.Message;
            }
            return id;
        }

        /// <summary>
        /// Gets the Configuration settings.
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("Resources/GetConfigurationSettings")]
        public OperationResult<string> GetConfigurationSettings(RecordFieldsRequest request)
        {
            // An invalid request returns this default result with no error codes, because there is
            // no else branch.
            var result = new OperationResult<string>();
            try
            {
                if (request.Validate().IsOk)
                {
                    MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                    VNProject proj = sess.OpenProject(request.ProjectName, false);
                    FieldValueCollection vals = new FieldValueCollection(proj);
                    var rec = proj.Records.GetRecord(request.RecordId, false);
                    MqIssueManager issueManager = new MqIssueManager(sess);
                    
                    vals.Add(request.fieldValues);

                    // GetInfo receives the record id together with the request's field values
                    // rendered by ToStringIDs(false).
                    result.Data = issueManager.GetInfo(request.RecordId, vals.ToStringIDs(false));
                    result.Result = true;
                    WebSessionProxy.OnEndRequest(Request);
                }

            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.Unkown, exc.Message);
            }
            return result;

        }
        /// <summary>
        /// Delete multiple records from a project;
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public string DeleteBatch(DtsRecordBatchRequest request) {
            var result = new OperationResult<string>();
            try
            {
                // Result stays true unless Delete reports failure or an exception occurs.
                result.Result = true;

                MqEventLog.LogInformation("ServiceCoreController.DeleteBatch, Deleting records from Project:" + request.Project + "\n"
                    + " Deleted by user:" + request.UserID + "\n"
                    + "Records to delete:" + request.RecordIDs, MqEventLog.EventLogLevel.CustomOption2);
                MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                VNProject proj = sess.OpenProject(request.Project, false);

                List<string> issues = new List<string>();
                // Delete returns false on failure and fills issues by reference; each issue text
                // is then passed through HelpersTools.GetErrorCode to set ErrorCodes.
                if (!proj.Records.Delete(request.RecordIDs, ref issues))
                {
                    result.Result = false;
                    foreach (var issue in issues)
                    {
                        result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.Unkown, issue);
                    }
                }

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.Unkown, exc.Message);
            }

            return result.JSON_Serialize();
        }
        #endregion

        #region User Acknowledgement + Asset Lifecycle

        [HttpPost]
        public OperationResult<string> UserConfirmation(DtsRecordBatchRequest request) {
            var result = new OperationResult<string>();
            try
            {
                MqEventLog.LogInformation("ServiceCoreController.UserConfirmation, Confirming records of Project:" + request.Project + " by user:" + request.UserID + "\n"
                    + "Records to confirm:" + request.RecordIDs, MqEventLog.EventLogLevel.CustomOption2);

                MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                VNProject proj = sess.OpenProject(request.Project, false);
                // Only resource monitor projects are updated; for other templates Result keeps its
                // default and no error code is set.
                if (proj.TemplateID == VNProject.ProjTemplate.ResourceMonitor)
                {
                    FieldValueCollection fieldvaluesToSave = new FieldValueCollection(proj);
                    // Both LastAudit and User_Confirmation get the current server time on every
                    // listed record in one bulk update.
                    fieldvaluesToSave.Add(Asset.DtsFields.LastAudit, System.DateTime.Now, "");
                    fieldvaluesToSave.Add(Asset.DtsFields.User_Confirmation, System.DateTime.Now, "");

                    proj.Records.Update(request.RecordIDs, fieldvaluesToSave);
                    result.Result = true;
                }

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.Unkown, exc.Message);
            }
            return result;
        }
        #endregion


        [AllowAnonymous]
        [HttpGet]
        public ActionResult AcceptAsset(string RequestComplete)
        {
            // Defaults to the error page redirect, and only a one-row update switches it to
            // "/Good".
            var requestResult = new StandardResponse { Result = false, Redirect = "/connect/Error.html", Message = "Sorry Something went wrong." };
            ActionResult result = Redirect(requestResult.Redirect);

            try
            {

                // The action allows anonymous callers but still needs a session from
                // WebSessionProxy; RequestComplete is matched against the UIDAcceptAsset field.
                var sess = WebSessionProxy.Get(Request);
                if (sess != null)
                {
                    var proj = sess.Projects.Get(VNProject.ProjTemplate.ResourceMonitor);

                    // Reads nID from tblDts for records whose UIDAcceptAsset equals the given
                    // value, then takes the ID field of the first row.
                    var sqlSelectUser = new SQLStatementBuilder();
                    sqlSelectUser.Select("nID", "tblDts");
                    sqlSelectUser.AddEqualCondition(MqCenCore.Asset.DtsFields.UIDAcceptAsset, RequestComplete);
                    var dsUser = proj.VNDataStores.Get(VNDataStore.DataStoreType.cenDat).ExecuteQuery(sqlSelectUser);

                    var updatedRows = 0;
                    if (dsUser != null && dsUser.Tables.Count > 0 && dsUser.Tables[0].Rows.Count > 0)
                    {
                        var rowUser = dsUser.Tables[0].Rows[0];
                        var accountId = VNDataRow.GetL(rowUser, MqCenCore.Asset.DtsFields.ID.Name);

                        if (accountId > 0)
                        {
                            // Sets User_Confirmation and clears UIDAcceptAsset in one statement,
                            // so a value can be accepted once; a second call finds no row and
                            // redirects to the error page.
                            var sqlUpdateHashedKey = new SQLStatementBuilder();
                            sqlUpdateHashedKey.Start_Update("tblDts");
                            sqlUpdateHashedKey.AddUpdateSet(MqCenCore.Asset.DtsFields.User_Confirmation.Name, System.DateTime.Now);
                            sqlUpdateHashedKey.AddUpdateSetToNull(MqCenCore.Asset.DtsFields.UIDAcceptAsset.Name);
                            sqlUpdateHashedKey.AddEqualCondition(MqCenCore.Asset.DtsFields.UIDAcceptAsset, RequestComplete);
                            updatedRows = proj.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteNonQuery(sqlUpdateHashedKey);
                        }

                    }

                    // Only exactly one updated row counts as success; zero rows, or several rows
                    // sharing the value, keep the error redirect.
                    if (updatedRows == 1)
                    {
                        requestResult.Result = true;
                        requestResult.Message = "All Good";
                        requestResult.Redirect = "/Good";
                        result = Redirect(requestResult.Redirect);
                    }

                }
                else
                {
                    requestResult.Message = "Failed to open session";
                    MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
                }
            }
            catch (System.Exception exc)
            {
                // After an exception the error redirect built at the start is returned.
                MqEventLog.LogError(exc, MqEventLog.EventLogLevel.CustomOption2);
            }
            return result;
        }

     

        
        [HttpGet]
        [Authorize]
        public ActionResult GetList(string project, GetListRequest request)
        {
            string data = "";
            try
            {
                MqEventLog.LogInformation("Getting list for Project:" + project + "\n" + "Request:" + request.ToString(), MqEventLog.EventLogLevel.CustomOption2);
                MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                VNProject proj = sess.OpenProject(project, false);


                // A missing project or an unknown QueryID returns empty content, yet the request
                // is still ended.
                if (proj != null
                    && proj.Queries.Exists(request.QueryID))
                {
                    DataListInfo info = new DataListInfo(proj, request.QueryID, request.LayoutID, request.SortID);
                    // A FieldTemplate of 0 keeps the DataListInfo default; any other value is cast
                    // to MqQueryEngine.FieldAliasTemplateEnum.
                    if (request.FieldTemplate != 0)
                    {
                        info.FieldColumnsTemplate = (MqQueryEngine.FieldAliasTemplateEnum)request.FieldTemplate;
                    }
                    // Caps the list at MAX_RECORDS_LIST, which is 500 rows.
                    info.TopN = MAX_RECORDS_LIST;
                    data = proj.Records.GetJSON(info);

                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
                // On failure the exception message itself becomes the response body.
                data = exc.Message;
            }

            return Content(data);
        }

        [HttpGet]
        public ActionResult FindFirstUserInput(string project, string matchKey)
        {
            // SearchInFields stays null, so FindFirst falls back to the default search fields of
            // the project's template.
            FindDtsRecordRequest request = new FindDtsRecordRequest();
            request.MatchKey = matchKey;
            return FindFirst(project, request);
        }

        [HttpGet]
        public ActionResult Get(string project, string id)
        {
            FindDtsRecordRequest request = new FindDtsRecordRequest();
            request.MatchKey = id;
            // Restricts the search to field id 1 instead of the template's default list.
            request.SearchInFields = new int[] { 1 };
            return FindFirst(project, request);
        }

        [HttpPost]
        public ActionResult GetFromRequest(string project, FindDtsRecordRequest request)
        {
            ActionResult result = null;
            // A null request returns a null ActionResult without any search.
            if (request != null)
            {
                request.SearchInFields = new int[] { 1 };
                result = FindFirst(project, request);
            }
            return result;
        }


        [HttpPost]
        public ActionResult FindFirst(string project, FindDtsRecordRequest request)
        {
            // "Invalid request" is returned when nothing matches, the template has no handler, or
            // an exception occurs.
            ActionResult result = this.Content("Invalid request");
            try
            {
                MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                // When the project argument converts to a positive number it is used as a project
                // id; otherwise the project is looked up by name.
                var projIdRaw = MqCenUtils.IfNullL(project);
                VNProject proj = null;
                if (projIdRaw > 0)
                {
                    proj = sess.Projects.Get(projIdRaw);
                }
                else
                {
                    proj = sess.Projects.Get(project);
                }

                FieldValueCollection vals = null;
                // Only UserManager and ResourceMonitor templates have lookups; any other template
                // leaves vals null.
                switch (proj.TemplateID)
                {
                    case VNProject.ProjTemplate.UserManager:
                        vals = GetDtsRecordInfo_Users(proj, request);
                        break;
                    case VNProject.ProjTemplate.ResourceMonitor:
                        vals = GetDtsRecordInfo_Resources(proj, request);
                        break;
                }

                if (vals != null)
                {
                    MqEventLog.LogInformation("Record: " + vals.ToStringIDs(false), MqEventLog.EventLogLevel.CustomOption2);
                    // Serializes the field values with the PropName mapping, so the JSON keys come
                    // from the fields' property names.
                    object jsonObj = vals.ToJSON(DtsFieldDef.JSONPropertyMapping.PropName);
                    result = Json(jsonObj, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    MqEventLog.LogInformation("No match found for: " + request.MatchKey, MqEventLog.EventLogLevel.CustomOption2);
                }
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return result;
        }

        /// <summary>
        /// Gets layout fields.
        /// </summary>
        /// <param name="proj"></param>
        /// <param name="request"></param>
        /// <param name="defaultFieldIDs"></param>
        /// <returns></returns>
        private int[] GetLayoutFields(VNProject proj, FindDtsRecordRequest request, params int[] defaultFieldIDs)
        {
            // When LayoutID names an existing layout, its field ids replace the defaults;
            // otherwise the defaults passed in are returned unchanged.
            var l = proj.ListLayouts.Get(request.LayoutID);
            if (l != null)
            {
                defaultFieldIDs = l.GetFieldIDs();
            }
            return defaultFieldIDs;
        }

        private FieldValueCollection GetDtsRecordInfo_Users(VNProject proj, FindDtsRecordRequest request)
        {
            FieldValueCollection vals = null;

            // When the user profile setting contains "edu", Lunch_ID is searched first, ahead of
            // the usual user keys.
            var profileSetting = proj.Session.Settings.GetSettingValue(ConfigurationItemManager.Setting.UserProfileSetting);

            int[] fieldIdsToSearchIn;
            if (request.SearchInFields != null && request.SearchInFields.Length > 0)
            {
                fieldIdsToSearchIn = request.SearchInFields;
            }
            else if (profileSetting.Contains("edu"))
            {
                fieldIdsToSearchIn = new[]
                    {
                        MqCenCore.UserAccount.DtsFields.Lunch_ID.ID,
                        MqCenCore.UserAccount.DtsFields.EmployeeID.ID,
                        MqCenCore.UserAccount.DtsFields.Email_1.ID,
                        MqCenCore.UserAccount.DtsFields.Full_Name.ID,
                        MqCenCore.UserAccount.DtsFields.UserName.ID,
                        MqCenCore.UserAccount.DtsFields.ID.ID,
                    };
            }
            else
            {
                fieldIdsToSearchIn = new[]
                    {
                        MqCenCore.UserAccount.DtsFields.EmployeeID.ID,
                        MqCenCore.UserAccount.DtsFields.Email_1.ID,
                        MqCenCore.UserAccount.DtsFields.Full_Name.ID,
                        MqCenCore.UserAccount.DtsFields.UserName.ID,
                        MqCenCore.UserAccount.DtsFields.ID.ID,
                    };
            }

            // Returns the record whose value in any of the listed fields matches MatchKey, or
            // null.
            var rec = proj.Records.GetRecordWithAnyKey(request.MatchKey, fieldIdsToSearchIn);

            if (rec != null)
            {
                // Saves the record's choice-read mode and turns it off while reading, then puts
                // the saved mode back afterwards.
                var idRead = rec.GetChoiceFieldValueAsID;
                rec.GetChoiceFieldValueAsID = false;


                int[] defaultFieldIDs = new int[]
                    {
                        MqCenCore.UserAccount.DtsFields.ID.ID,
                        MqCenCore.UserAccount.DtsFields.Full_Name.ID,
                        MqCenCore.UserAccount.DtsFields.UserName.ID,
                        MqCenCore.UserAccount.DtsFields.Email_1.ID,
                        MqCenCore.UserAccount.DtsFields.EmployeeID.ID,
                        MqCenCore.UserAccount.DtsFields.First_Name.ID,
                        MqCenCore.UserAccount.DtsFields.Last_Name.ID,
                        MqCenCore.UserAccount.DtsFields.Grade_Level.ID,
                        MqCenCore.UserAccount.DtsFields.Homeroom_Teacher.ID,
                        MqCenCore.UserAccount.DtsFields.Location.ID,
                        MqCenCore.UserAccount.DtsFields.Category.ID,
                        MqCenCore.UserAccount.DtsFields.DisplayPic.ID,
                        MqCenCore.UserAccount.DtsFields.NumberOfRepairs.ID,
                    };
                // The user lookup lets a layout override the default field list; the resource
                // lookup below always uses its fixed list.
                int[] fieldIDs = GetLayoutFields(proj, request, defaultFieldIDs);
                vals = rec.GetFieldValues(fieldIDs);
                rec.GetChoiceFieldValueAsID = idRead;

            }
            return vals;

        }

        private FieldValueCollection GetDtsRecordInfo_Resources(VNProject proj, FindDtsRecordRequest request)
        {
             FieldValueCollection vals = null;

            int[] fieldIdsToSearchIn;
            if (request.SearchInFields != null && request.SearchInFields.Length > 0)
            {
                fieldIdsToSearchIn = request.SearchInFields;
            }
            else
            {
                // By default a resource is found by its ID, serial number or asset tag.
                fieldIdsToSearchIn = new[]
                    {
                        MqCenCore.Asset.DtsFields.ID.ID,
                        MqCenCore.Asset.DtsFields.SerialNumber.ID,
                        MqCenCore.Asset.DtsFields.AssetTag.ID,
                    };
            }

            var rec = proj.Records.GetRecordWithAnyKey(request.MatchKey, fieldIdsToSearchIn);

            if (rec != null)
            {
                var idRead = rec.GetChoiceFieldValueAsID;
                rec.GetChoiceFieldValueAsID = false;

                var defaultFieldIDs = new int[]
                    {
                        MqCenCore.Asset.DtsFields.ID.ID,
                        MqCenCore.Asset.DtsFields.Name.ID,
                        MqCenCore.Asset.DtsFields.SerialNumber.ID,
                        MqCenCore.Asset.DtsFields.AssetType.ID,
                        MqCenCore.Asset.DtsFields.AssetTag.ID,
                        MqCenCore.Asset.DtsFields.Location.ID,
                        MqCenCore.Asset.DtsFields.Model.ID,
                        MqCenCore.Asset.DtsFields.Manufacturer.ID,
                    };
                // LayoutID is not consulted here, so resources always return these eight fields.
                vals = rec.GetFieldValues(defaultFieldIDs);
                rec.GetChoiceFieldValueAsID = idRead;
            }
            return vals;

        }

        [HttpPost]
        public string CIOMultiple(DTSAssetsRequest request)
        {
            OperationResult<string> result = new OperationResult<string>();
            try
            {
                result.Result = true;
                MqEventLog.LogInformation(
                    $" {request.CheckOption} from Project: {request.Project} "
                    + $"\n Checked by user: {request.UserID} \n"
                    + $" Assets to {request.CheckOption}: {string.Format("{0}", string.Join(",", request.Values))}",
                    MqEventLog.EventLogLevel.CustomOption2);


                MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                VNProject proj = sess.OpenProject(request.Project, false);

                List<string> itemIssues = new List<string>();
                List<ErrorCode> errorCodeResult = new List<ErrorCode>();

                // Each submitted value is matched against serial number and asset tag in the
                // request's view.
                int[] searchFieldIds = new int[]
                {
                    MqCenCore.Asset.DtsFields.SerialNumber.ID,
                    MqCenCore.Asset.DtsFields.AssetTag.ID
                };

                // The flags are integers, and only the value 1 turns them on; any other value
                // reads as false.
                bool doApply = request.DoApply == 1;
                bool doPrecheck = request.AllowAssign == 1;
                int viewId = request.ViewID;
                foreach (string assetItem in request.Values) // serial numbers/Asset tags as provided.
                {

                    DtsRecord itemRec = null;
                    if (!string.IsNullOrEmpty(assetItem))
                    {
                        int[] ids = proj.Records.GetIDs(viewId, searchFieldIds, assetItem, "");
                        // Exactly one match is required; zero or several matches both leave
                        // itemRec null and report ERR_EXISTS.
                        if (ids != null && ids.Length == 1)
                        {
                            itemRec = proj.Records.GetRecord(ids[0], false);
                        }

                        if (itemRec != null)
                        {
                            MqCenCore.Asset.StatusLifeCycle itemStatus = (Asset.StatusLifeCycle)itemRec.GetFieldValue(Asset.DtsFields.Status);
                            if (request.CheckOption == 1 && itemStatus == MqCenCore.Asset.StatusLifeCycle.Ready)
                            {
                                //We don't allow to do anything to a record that it is ready; it is already checked in. Skip it.
                                MqEventLog.LogInformation("Attempting to check in " + itemRec.ID + " but it is already in stock, so skipping it.", MqEventLog.EventLogLevel.CustomOption2);
                                // A skipped Ready item adds nothing to the issue list, so it does
                                // not appear in the response.
                                continue;
                            }
                            // Asset.IsValidNewStatus judges the move from the current status to
                            // CheckOption. With doApply off, a valid item adds nothing to the
                            // list; only invalid, missing or failed items are reported.
                            if (Asset.IsValidNewStatus(request.CheckOption, itemStatus))
                            {
                                //Only issue a save of the item if the apply is set,
                                // otherwise, just flag the item into a list that would be valid to update later.
                                if (doApply)
                                {
                                    var vals = proj.FieldValuesToSave();
                                    if (doPrecheck)
                                    {
                                        vals.Add(Asset.DtsFields.ActionOnAssignmentLimit, 1);
                                    }
                                    // Send_For_Repair becomes 1 only when CheckOption is 3, and
                                    // Allocated_To_Person is cleared to 0 for options 1 and 3. For
                                    // example, option 2 with AllocatedTo 57 sets person 57 and
                                    // repair 0.
                                    vals.Add(Asset.DtsFields.Send_For_Repair, request.CheckOption == 3 ? 1 : 0);
                                    vals.Add(Asset.DtsFields.Allocated_To_Person,
                                        request.CheckOption == 1
                                            || request.CheckOption == 3 ? 0 : request.AllocatedTo);
                                    UpdatableDtsRecord.UpdateResults rs;
                                    itemRec.Update(vals, false, true, out rs);
                                    // Successful updates also add a "CIO_CHECKED:" entry, so the
                                    // list mixes success markers with ERR, ERR_ABLE and ERR_EXISTS
                                    // entries.
                                    if (string.IsNullOrEmpty(rs.Message))
                                    {
                                        itemIssues.Add(string.Format("CIO_CHECKED:{0}", assetItem));
                                    }
                                    else
                                    {
                                        itemIssues.Add(string.Format("ERR:{0}", rs.Message));
                                    }
                                }
                            }
                            else
                            {
                                itemIssues.Add(string.Format("ERR_ABLE:{0}", assetItem));
                            }
                        }
                        else
                        {
                            MqEventLog.LogInformation("No asset found matching " + assetItem, MqEventLog.EventLogLevel.Critical);
                            itemIssues.Add(string.Format("ERR_EXISTS:{0}", assetItem));
                        }
                    }
                    else
                    {
                        MqEventLog.LogInformation("skipping empty record", MqEventLog.EventLogLevel.CustomOption2);
                    }
                }

                // Every entry, success or failure, becomes an ErrorCode with ErrorId.Unkown, and
                // Result stays true.
                foreach (var item in itemIssues)
                {
                    errorCodeResult.Add(new ErrorCode
                    {
                        ErrorId = ErrorId.Unkown,
                        ErrorMessage = item
                    });
                }
                // Only the first 20 entries are returned; later items are still processed but not
                // reported.
                result.ErrorCodes = errorCodeResult.Take(20);

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc, MqEventLog.EventLogLevel.HighPriority);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.Unkown, exc.Message);
            }
            return result.JSON_Serialize();
        }

     
        /// <summary>
        /// Adds list for resources to a container
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public string AddListToContainer(DTSAssetsRequest request)
        {
            OperationResult<string> result = new OperationResult<string>();
            try
            {
                result.Result = true;
                MqCensusSessionCore sess = WebSessionProxy.Get(Request);
                // Always works on the resource monitor project, whatever the request names as its
                // project.
                VNProject proj = sess.OpenProject(VNProject.ProjTemplate.ResourceMonitor);

                List<string> itemIssues = new List<string>();
                List<ErrorCode> errorCodeResult = new List<ErrorCode>();

                UpdatableDtsRecord.UpdateResults updateResults;
                int iRecord = 0;
                // The timestamped name is used as both serial number and asset tag of the new
                // container record.
                string name = $"Container {System.DateTime.Now.ToString("yyyy-MM-dd HH:ss")}";
                var assetCreator = new MqCenCore.AssetCreator(proj);
                var fieldValues = proj.FieldValuesToSave();
                fieldValues.Add(Asset.DtsFields.Track_As, 3);
                fieldValues.Add(Asset.DtsFields.SerialNumber, name);
                fieldValues.Add(Asset.DtsFields.AssetTag, name);
                // Creates the container with a fixed asset type id; a non-positive return means
                // creation failed, and only that message is reported.
                iRecord = assetCreator.Create(7207, fieldValues, out updateResults);
                if (iRecord > 0)
                {
                    var container = proj.Records.GetRecord(iRecord, false);
                    var field = new CyneZo.DeclaredDtsField(Asset.DtsFields.Required_Assets.ID, Asset.DtsFields.Required_Assets.Name);
                    // The collection is bound to the container's Required_Assets field, so each
                    // asset added below is linked under that field.
                    var subRecCollection = new SubRecordCollection(container, field);
                    if (request.Values.Any())
                    {
                        var searchFieldIds = new[]
                        {
                            MqCenCore.Asset.DtsFields.SerialNumber.ID,
                            MqCenCore.Asset.DtsFields.AssetTag.ID
                        };

                        int iRev = container.GetRevision();
                        // With a zero revision, no items are linked and no issue is recorded, even
                        // though the container already exists.
                        if (iRev != 0)
                        {
                            foreach (string value in request.Values) // serial numbers/Asset tags as provided.
                            {
                                var asset = proj.Records.GetRecordWithAnyKey(value, searchFieldIds);

                                if (asset != null)
                                {
                                    asset.UpdateField(Asset.DtsFields.ToDoActions.ID, request.CheckOption);
                                    subRecCollection.Add(asset);
                                }
                                else
                                {
                                    // An unmatched value is reported as the raw value only,
                                    // without a prefix.
                                    itemIssues.Add(value);
                                }
                            }
                            // Once all values are processed, the revision read before the loop is
                            // raised by one; for example, 4 becomes 5.
                            container.UpdateField(33, iRev + 1);
                        }

                    }
                    else
                    {
                        itemIssues.Add("The list must contain items.");
                    }

                }
                else
                {
                    itemIssues.Add("The container could not be created.");
                }

                foreach (var item in itemIssues)
                {
                    errorCodeResult.Add(new ErrorCode
                    {
                        ErrorId = ErrorId.Unkown,
                        ErrorMessage = item
                    });
                }

                // As in CIOMultiple, only the first 20 issues are returned, and Result stays true
                // even when issues exist.
                result.ErrorCodes = errorCodeResult.Take(20);

                WebSessionProxy.OnEndRequest(Request);
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc, MqEventLog.EventLogLevel.HighPriority);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.Unkown, exc.Message);
            }
            return result.JSON_Serialize();
        }

        [HttpPost]
        public string DeviceMonitor(DeviceMonitorRequest request)
        {
            var result = new OperationResult<string>();
            try
            {
                result.Result = true;
                MqEventLog.LogInformation($"Device monitor details| Device:{request.Device}, User:{request.User}, Longitude: {request.LocationLongitude}, Latitude: {request.LocationLatitude}", MqEventLog.EventLogLevel.HighPriority);


                // Opens a trusted session from the service logon file instead of the per-request
                // session, and closes it before returning.
                VNLogonInfoFile info = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                MqCensusSessionCore sess = new MqCensusSessionCore();
                // If the trusted session cannot be opened, nothing is updated, Result stays true,
                // and CloseSession is still called.
                if (sess.OpenTrustedSession(info.User, info.CenSessionFile, MqCenCore.Database.AuthenticationCode))
                {
                    var proj = sess.OpenProject(VNProject.ProjTemplate.ResourceMonitor);

                    int[] searchFieldIds = new int[]
                    {
                    MqCenCore.Asset.DtsFields.SerialNumber.ID,
                    MqCenCore.Asset.DtsFields.AssetTag.ID
                    };

                    var rec = proj.Records.GetRecordWithAnyKey(request.Device, searchFieldIds);
                    if (rec != null)
                    {
                        // The stored coordinates are read as decimals to compare with the reported
                        // position.
                        decimal dbLatitude = rec.GetFieldValueC(MqCenCore.Asset.DtsFields.Location_Latitude);
                        decimal dbLongitude = rec.GetFieldValueC(MqCenCore.Asset.DtsFields.Location_Longitude);

                        FieldValueCollection vals = proj.FieldValuesToSave();
                        if (!string.IsNullOrEmpty(request.User))
                        {
                            vals.Add(MqCenCore.Asset.DtsFields.Primary_User, request.User);
                        }
                        // Location is replaced only when GeoUtilities.CalculateDistanceKm returns
                        // more than 5. A result of 3.2 keeps the stored point, and 7.5 replaces
                        // it.
                        if (GeoUtilities.CalculateDistanceKm(request.LocationLatitude, request.LocationLongitude,
                                dbLatitude, dbLongitude) > 5)
                        {
                            vals.Add(MqCenCore.Asset.DtsFields.Location_Latitude, request.LocationLatitude);
                            vals.Add(MqCenCore.Asset.DtsFields.Location_Longitude, request.LocationLongitude);
                        }

                        // The update runs even when vals is empty, which happens when no user was
                        // sent and the device has not moved far.
                        rec.Update(vals);
                    }
                    else
                    {
                        // A device that is not found adds an error code while Result stays true.
                        result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.Unkown, $"Device with ID: {request.Device} does not exist.");
                    }

                }
                sess.CloseSession();
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc, MqEventLog.EventLogLevel.HighPriority);
                result.Result = false;
                result.ErrorCodes = HelpersTools.GetErrorCode (ErrorId.Unkown, exc.Message);
            }
            return result.JSON_Serialize();
        }

        [HttpPost]
        public string GetData(GetDataRequest request)
        {
            var recData = new RecData();
            // numRecsFound stays 0 when there is no search text, no search fields, or an
            // exception.
            recData.numRecsFound = 0;
            try
            {
                var sess = WebSessionProxy.Get(Request);
                var proj = sess.OpenProject(request.ProjID, false);

                int[] recIDs = new int[] { };

                MqEventLog.LogInformation("GetData " + request.Srch + " in fields " + string.Join(",", request.SrchFlds), MqEventLog.EventLogLevel.CustomOption2);
                if (!string.IsNullOrEmpty(request.Srch) && request.SrchFlds.Length > 0)
                {
                    // The search runs only when there is both search text and at least one field;
                    // otherwise recIDs stays empty.
                    recIDs = proj.Records.GetIDs(request.ViewID, request.SrchFlds, request.Srch, "");
                }
                if (recIDs != null)
                {
                    MqEventLog.LogInformation("Found " + recIDs.Length + " matches");
                    // XML is built only for exactly one match, while numRecsFound always reports
                    // the count. For example, 3 matches give numRecsFound 3, no id and no xml.
                    if (recIDs.Length == 1)
                    {
                        int recordId = recIDs[0];
                        recData.id = recordId;
                        // The SQL template comes from the cenWeb data store, while the query
                        // itself runs through the project.
                        recData.xml = GetDataXML(recordId, request.ViewID, proj, sess.DataStore(VNDataStore.DataStoreType.cenWeb));
                    }

                    recData.numRecsFound = recIDs.Length;
                }
                
            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return recData.JSON_Serialize();
        }

      

        const int MAX_RECORDS_LIST = 500;

        /// <summary>
        /// Fills the view's WebViewOutputXMLSchema template, replacing each "[ColumnName]"
        /// placeholder with that column's value from the first result row. The method returns ""
        /// when there is no SQL, no template, or an exception.
        /// </summary>
        private string GetDataXML(int ID, int viewID, VNProject proj, VNDataStore dsWeb)
        {
            string xml = "";


            try
            {
                var view = new WebView(proj, viewID);

                string sql = GetDataSQL(dsWeb, view, ID);
                if (sql != "")
                {
                    string strXMLFormat = view.Attributes.GetValue(WebViewAttributeCollection.Attribute.WebViewOutputXMLSchema);
                    if (strXMLFormat != "")
                    {
                        var ds = proj.ExecuteQuery(sql);
                        if (ds.Tables[0] != null && ds.Tables[0].Rows[0] != null)
                        {

                            xml = strXMLFormat;
                            foreach (DataColumn dc in ds.Tables[0].Columns)
                            {
                                string colName = dc.ColumnName;
                        
                                string vals = ds.Tables[0].Rows[0][colName].IfNull();
                                if (colName != "")
                                {
                                    // Backslashes are doubled before real newlines become a
                                    // literal backslash-n; if the steps were swapped, the inserted
                                    // backslash would be doubled too. For example, a value a\b
                                    // with a line break becomes a\\b\n.
                                    vals = vals.Replace(@"\", @"\\");
                                    vals = vals.Replace("\n", @"\n");
                                    // SecurityElement.Escape turns <, >, &, quotes and apostrophes
                                    // into XML entities, so values can be placed inside the XML
                                    // template.
                                    xml = xml.Replace("[" + colName + "]", SecurityElement.Escape(vals));
                                }
                            }
                        }
                    }
                }

            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return xml;

        }

        /// <summary>
        /// Returns the view's load-record SQL with %1 replaced by the record id, or "" when no
        /// template can be built. For example, a template containing "=%1" becomes "=42" for id 42.
        /// </summary>
        private string GetDataSQL(VNDataStore dsWeb, MqCenCore.WebView view, int ID)
        {

            string outputSQL = "";

            try
            {
                string sql = "";
                // Holding the lock across both the lookup and the add stops two requests for the
                // same view from both missing the cache and adding duplicate entries.
                lock (GlobalState.WebFieldSQLs)
                {
                    if (GlobalState.WebFieldSQLs.Exists(x => x.ViewID == view.ID))
                    {
                        sql = GlobalState.WebFieldSQLs.Find(x => x.ViewID == view.ID).SQL;
                    }

                    // Empty templates are never cached, so a view that yields no SQL is rebuilt on
                    // every call.
                    if (sql == "")
                    {
                        DtsForm dtsFormUtil = new DtsForm(view);
                        sql = dtsFormUtil.GetLoadRecordSQLTemplate();

                        if (sql != "")
                        {
                            WebFieldSQL ws = new WebFieldSQL();
                            ws.ViewID = view.ID;
                            ws.SQL = sql;
                            GlobalState.WebFieldSQLs.Add(ws);
                        }
                    }
                }

                if (sql != "")
                {
                    // Every occurrence of %1 in the template is replaced with the decimal form of
                    // ID.
                    outputSQL = sql.Replace("%1", ID.ToString());
                }

            }
            catch (System.Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return outputSQL;

        }
    }
    #endregion
}
