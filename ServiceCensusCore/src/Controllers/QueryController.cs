/*
 * Exposes saved queries of a project as POST/GET actions that return a JSON-serialized
 * OperationResult<string>, with Result as the success flag, Data as the payload and ErrorCodes set
 * only when an exception was caught. Every action follows the same path: resolve the session from
 * the request, pick the project by name, turn the id string into an int, act on the project's
 * Queries collection or a WebView, then call WebSessionProxy.OnEndRequest. Add and Update delegate
 * to the private AddQuery and UpdateQuery helpers. Changes to stored queries are followed by
 * proj.Queries.Reload() so later lookups in the same project see the new state.
 */
using Entities;
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using static ServiceCensusCore.RequestResponseEntities.ResponseEntities;
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using CyneZo;
using Entities.Common;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// The id route value means a query ID for most actions, but a view ID for GetAll and
    /// GetSQEFields.
    /// </summary>
    public class QueryController : Controller
    {
        /// <summary>
        /// add
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public string Add(string project, string id, QueryDetails request)
        {
            // Result stays false unless a branch below sets it, so any unmatched condition reports
            // failure without an error code.
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                // Each action fetches the session and project again on every call; nothing is kept
                // on the controller between requests.
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                // When id is non-zero it names an existing query to copy conditions from, not a
                // query to overwrite.
                int queryId = MqCenUtils.IfNullL(id);
                // AddQuery returns 0 when no ID could be generated or the insert failed, which
                // this check turns into Result false.
                int newQueryID = AddQuery(request, proj, queryId);
                if (newQueryID > 0)
                {
                    response.Data = newQueryID.ToString();
                    response.Result = true;
                }
                else
                {
                    response.Result = false;
                }
                // Reached only on the normal path; the catch block below logs and reports the
                // error without calling it.
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                // The exception message goes back to the client inside the error code under the
                // UnexpectedException id.
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            // The whole envelope is returned as a JSON string, so when Data itself holds
            // serialized JSON (Get, GetAll, GetSQEFields) the client has to parse it a second
            // time.
            return response.JSON_Serialize();
        }

        /// <summary>
        /// update
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public string Update(string project, string id, QueryDetails request)
        {
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                
                int oldQueryID = MqCenUtils.IfNullL(id);
                // Result mirrors UpdateQuery, which is false only when the query ID is not
                // positive or not found in the project.
                response.Result = UpdateQuery(request, oldQueryID, proj);
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            return response.JSON_Serialize();
        }

        /// <summary>
        /// delete
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public string Delete(string project, string id, QueryDetails request)
        {
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                bool result = false;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                int queryID = MqCenUtils.IfNullL(id);
                // Both the positive-ID check and Exists must pass before Get is called; otherwise
                // Result stays false.
                if (queryID > 0 && proj.Queries.Exists(queryID))
                {
                    VNQuery query = proj.Queries.Get(queryID);
                    if (query != null)
                    {
                        // The result reported is that of query.Delete(), but the entry is dropped
                        // from the project's collection whatever Delete returned.
                        result = query.Delete();
                        proj.Queries.Remove(queryID);
                    }
                }

                response.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            return response.JSON_Serialize();
        }

        /// <summary>
        /// rename
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public string Rename(string project, string id, QueryDetails request)
        {
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                bool result = false;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0 && proj.Queries.Exists(queryID))
                {
                    VNQuery query = proj.Queries.Get(queryID);
                    if (query != null)
                    {
                        query.Name = request.Name;
                        // Caption is always kept equal to Name, so Get and GetAll, which send
                        // Caption as Name, return the new name.
                        query.Caption = query.Name;
                        query.Save();

                        // Reloading after Save refreshes the project's cached query list with the
                        // stored name.
                        proj.Queries.Reload();

                        response.Data = queryID.ToString();
                        result = true;
                    }
                }

                response.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            return response.JSON_Serialize();
        }

        /// <summary>
        /// copy
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public string Copy(string project, string id, QueryDetails request)
        {
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                bool result = false;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0 && proj.Queries.Exists(queryID))
                {
                    VNQuery query = proj.Queries.Get(queryID);
                    if (query != null)
                    {
                        // The name is set on the loaded source object before copying so the copy
                        // is created under the requested name; the source itself is not saved
                        // here.
                        query.Name = request.Name;
                        query.Caption = query.Name;

                        // Copy returns the new query's ID, which becomes Data.
                        int newQueryID = query.Copy(proj);
                        // The reload must come before Exists(newQueryID), or the fresh copy would
                        // not be found and would not be added to the view.
                        proj.Queries.Reload();

                        // add the target query to the specified view
                        if (request.ViewID > 0 && proj.Queries.Exists(newQueryID))
                        {
                            VNQuery targetQuery = proj.Queries.Get(newQueryID);
                            WebView view = new WebView(proj, request.ViewID);
                            view.Add(targetQuery);
                        }

                        result = true;
                        response.Data = newQueryID.ToString();
                    }
                }

                response.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            return response.JSON_Serialize();
        }

        /// <summary>
        /// get
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string Get(string project, string id, QueryDetails request)
        {
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                bool result = false;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);

                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0 && proj.Queries.Exists(queryID))
                {
                    VNQuery query = proj.Queries.Get(queryID);
                    if (query != null)
                    {
                        QueryDetails queryDetails = new QueryDetails();

                        queryDetails.ID = query.ID;
                        queryDetails.Name = query.Caption;
                        // A query counts as global when its owner is UserMacros.None; AddQuery and
                        // UpdateQuery use the same marker.
                        queryDetails.IsGlobal = query.OwnerID == UserMacros.None.ID;
                        queryDetails.Conditions = ConvertExpressionsToConditions(query.ConditionExpressions);
                        // Only simple condition sets are reported as editable, matching
                        // UpdateQuery, which replaces conditions only when IsSimple() is true.
                        queryDetails.ConditionsCanBeModified = query.ConditionExpressions.IsSimple();
                        // The text form is sent alongside the list so conditions that cannot be
                        // edited can still be displayed.
                        queryDetails.ConditionsStr = query.ConditionExpressions.ToString();
                        queryDetails.DefaultSort = query.DefaultSortID;
                        queryDetails.DefaultLayout = query.DefaultLayoutID;

                        // Data holds the details as their own JSON string inside the envelope.
                        response.Data = queryDetails.JSON_Serialize();
                        result = true;
                    }
                }
                response.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            return response.JSON_Serialize();
        }

        /// <summary>
        /// get all
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string GetAll(string project, string id, QueryDetails request)
        {
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                MqEventLog.LogInformation("In GetAll for proj " + project + " + view " + id);

                bool result = false;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                if (session != null)
                {
                    VNProject proj = session.Projects.Get(project);
                    if (proj != null)
                    {
                        // Here id is a view ID; zero or a negative value skips straight to Result
                        // false with no warning logged.
                        int viewID = MqCenUtils.IfNullL(id);
                        if(viewID > 0)
                        {
                            if(proj.WebViews.Exists(x => x.ID == viewID))
                            {
                                WebView view = proj.WebViews.Find(x => x.ID == viewID);
                                if (view != null)
                                {
                                    List<QueryDetails> queriesDetails = new List<QueryDetails>();
                                    // Setting Queries to null and reading it back relies on the
                                    // property to repopulate the list; if it stays null, Result
                                    // stays false.
                                    view.Queries = null; // force reload the queries which should be in view
                                    if (view.Queries != null)
                                    {
                                        var queryCount = view.Queries.Count;
                                        MqEventLog.LogInformation("There are " + queryCount + " queries in the view");
                                        foreach (VNQuery q in view.Queries)
                                        {
                                            // The list entries carry no conditions; a client needs
                                            // Get for those.
                                            QueryDetails queryDetails = new QueryDetails();
                                            queryDetails.ID = q.ID;
                                            queryDetails.Name = q.Caption;
                                            queryDetails.IsGlobal = q.OwnerID == UserMacros.None.ID;
                                            queryDetails.DefaultSort = q.DefaultSortID;
                                            queryDetails.DefaultLayout = q.DefaultLayoutID;
                                            queriesDetails.Add(queryDetails);
                                        }
                                        response.Data = queriesDetails.JSON_Serialize();
                                        result = true;
                                    }
                                }
                            }
                            else
                            {
                                MqEventLog.LogWarning("View " + viewID + " doesn't exist in project " + proj);
                            }
                        }
                    }
                    else
                    {
                        MqEventLog.LogWarning("QueryController.GetAll - proj " + project + " is null");
                    }
                }
                else
                {
                    MqEventLog.LogWarning("QueryController.GetAll - session is null");
                }
                response.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            return response.JSON_Serialize();
        }

        /// <summary>
        /// A null list yields an empty collection, so UpdateQuery clears the conditions when the
        /// request sends none.
        /// </summary>
        private ConditionExpressionCollection ConvertConditionsToExpressions(List<ConditionExpression> conditions)
        {
            ConditionExpressionCollection expressions = new ConditionExpressionCollection();
            if (conditions != null)
            {
                foreach (ConditionExpression cond in conditions)
                {
                    expressions.Append(cond);
                }
            }
            return expressions;
        }

        /// <summary>
        /// Copies the collection into a plain list so QueryDetails can serialize it.
        /// </summary>
        private List<ConditionExpression> ConvertExpressionsToConditions(ConditionExpressionCollection conditionColl)
        {
            List<ConditionExpression> conditions = new List<ConditionExpression>();
            foreach (ConditionExpression cond in conditionColl)
            {
                conditions.Add(cond);
            }
            return conditions;
        }

        [HttpPost]
        public string GrantAccess(string project, string id, SecuredObjDetails request)
        {
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                bool result = false;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0)
                {
                    // The group object is built only to obtain its Name, which SetAccess keys on.
                    DeclaredUserGroup grp = new DeclaredUserGroup(0, request.Group);
                    // Only the MODIFY feature is changed; Result turns true once this call returns
                    // without throwing.
                    proj.Queries.Get(queryID).Security.SetAccess(grp.Name, GroupFeature.Features.MODIFY, VNSystemObjectSecurity.Access.Grant);
                    result = true;
                }
                response.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            return response.JSON_Serialize();
        }

        [HttpPost]
        public string RevokeAccess(string project, string id, SecuredObjDetails request)
        {
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                bool result = false;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0)
                {
                    DeclaredUserGroup grp = new DeclaredUserGroup(0, request.Group);
                    // Same path as GrantAccess, but it sets the MODIFY feature to Denied for the
                    // group.
                    proj.Queries.Get(queryID).Security.SetAccess(grp.Name, GroupFeature.Features.MODIFY, VNSystemObjectSecurity.Access.Denied);
                    result = true;
                }
                response.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            return response.JSON_Serialize();
        }

        /// <summary>
        /// remove from view
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public string Remove(string project, string id, QueryDetails request)
        {
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                bool result = false;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                // Only the ID is filled in, so the view removal works by ID; the query record and
                // the project's Queries collection are left untouched.
                VNQuery query = new VNQuery();
                int queryID = MqCenUtils.IfNullL(id);
                if (queryID > 0)
                {
                    query.ID = queryID;
                    // A positive query ID alone is not enough: without a positive ViewID nothing
                    // is removed and Result stays false.
                    if (request.ViewID > 0)
                    {
                        MqEventLog.LogInformation("Remove query " + queryID + " from " + request.ViewID);
                        WebView view = new WebView(proj, request.ViewID);
                        view.Remove(query);
                        // Success is reported once view.Remove returns without throwing.
                        result = true;
                    }
                }

                response.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            return response.JSON_Serialize();
        }

        /// <summary>
        /// Get fields that can be used for simple query creator
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public string GetSQEFields(string project, string id)
        {
            OperationResult<string> response = new OperationResult<string>();
            try
            {
                bool result = false;
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);
                int viewID = MqCenUtils.IfNullL(id);
                // A view ID that matches no view leaves Result false; there is no separate
                // positive check here.
                if (proj.WebViews.Exists(x => x.ID == viewID))
                {
                    WebView view = proj.WebViews.Find(x => x.ID == viewID);
                    if (view != null)
                    {
                        List<SQEField> queryFields = new List<SQEField>();
                        
                            foreach (WebViewField field in view.Fields)
                            {
                                // Only fields flagged CanQueryBy are offered; for a field with ID
                                // 12 and caption Status the entry is field "12", value "Status".
                                if (field.CanQueryBy)
                                {
                                    SQEField queryField = new SQEField();
                                    queryField.field = field.ID.ToString();
                                    queryField.value = field.Caption;
                                    queryFields.Add(queryField);
                                }
                            }
                        response.Data = queryFields.JSON_Serialize();
                        result = true;
                    }
                }
                response.Result = result;
                WebSessionProxy.OnEndRequest(Request);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
                response.Result = false;
                response.ErrorCodes = HelpersTools.GetErrorCode(ErrorId.UnexpectedException, ex.Message);
            }

            return response.JSON_Serialize();
        }

        /// <summary>
        /// Builds and inserts a new query and returns its ID, or 0 when ID generation or the insert
        /// failed.
        /// </summary>
        private int AddQuery(QueryDetails request, VNProject proj, int baseQueryID)
        {
            int queryId = 0;
         
            VNQuery baseQuery = null;

            // A missing or non-positive base ID is ignored and the new query starts without
            // inherited conditions.
            if (baseQueryID > 0 && proj.Queries.Exists(baseQueryID))
            {
                baseQuery = proj.Queries.Get(baseQueryID);
            }
            VNQuery q = new VNQuery();
            // Zero or negative layout and sort values leave the new query's defaults as they are.
            if (request.DefaultLayout > 0)
            {
                q.DefaultLayoutID = request.DefaultLayout;
            }
            if (request.DefaultSort > 0)
            {
                q.DefaultSortID = request.DefaultSort;
            }
            // Only non-global queries get an owner here; a global query keeps the default OwnerID
            // of a new VNQuery.
            if (!request.IsGlobal)
            {
                q.OwnerID = proj.Session.GetUserID();
            }
            // The new ID is taken from the generator for the tblSystemCustomQueries table in the
            // cenDef data store.
            int newQueryID = IDGenerator.GetNextID("tblSystemCustomQueries", proj.DataStore(VNDataStore.DataStoreType.cenDef));
            if (newQueryID > 0)
            {
                q.ID = newQueryID;
                q.Name = request.Name;
                q.Caption = q.Name;

                if (baseQuery != null)
                {
                    // The base conditions are cloned so that appending below does not change the
                    // base query.
                    q.ConditionExpressions = baseQuery.ConditionExpressions.Clone();
                }
                if (request.Conditions != null)
                {
                    // Request conditions are appended after the inherited ones: a base with 2
                    // conditions plus 1 from the request gives 3.
                    foreach (ConditionExpression cond in request.Conditions)
                    {
                        q.ConditionExpressions.Append(cond);
                    }
                }
                // The reload and the view assignment happen only after a successful insert, so a
                // failed insert leaves both untouched.
                if (q.AddToDB(proj))
                {
                    proj.Queries.Reload();
                    queryId = newQueryID;
                    if (request.ViewID > 0)
                    {
                        WebView view = new WebView(proj, request.ViewID);
                        // The view gets the in-memory query object q, not an entry reloaded from
                        // the collection.
                        view.Add(q);
                    }
                }
            }
            return queryId;
        }

        /// <summary>
        /// Applies the request's conditions, defaults and ownership to an existing query, saves it
        /// and reloads the project's queries.
        /// </summary>
        private bool UpdateQuery(QueryDetails request, int queryID, VNProject proj)
        {
            bool retVal = false;
          
            if (queryID > 0 && proj.Queries.Exists(queryID))
            {
                VNQuery q = proj.Queries.Get(queryID);
                if (q != null)
                {
                    // Complex condition sets are never overwritten; the request's conditions are
                    // silently ignored for them.
                    if (q.ConditionExpressions.IsSimple())
                    {
                        q.ConditionExpressions = ConvertConditionsToExpressions(request.Conditions);
                    }

                    // A value of 0 keeps the stored default layout and sort.
                    if (request.DefaultLayout > 0)
                    {
                        q.DefaultLayoutID = request.DefaultLayout;
                    }
                    if (request.DefaultSort > 0)
                    {
                        q.DefaultSortID = request.DefaultSort;
                    }
                    // Ownership is always reassigned: a non-global update makes the calling user
                    // the owner, even if another user owned it before.
                    if (request.IsGlobal)
                    {
                        q.OwnerID = UserMacros.None.ID;
                    }
                    else
                    {
                        q.OwnerID = proj.Session.GetUserID();
                    }

                    q.Save();
                    // The reload runs after Save so Get and GetAll return the updated values.
                    proj.Queries.Reload();
                    retVal = true;
                }
            }
            return retVal;
        }
    }
}
