/*
 * Serves choice-list data for the project named in the Proj query parameter, using the per-request
 * session from WebSessionProxy. GetSQL and GetValues_Simple share one path: open the project,
 * build a ChoiceTable from the field given by FID or, failing that, from the TBL and DS
 * parameters, then have ChoiceListUtils produce an SQL statement. GetSQL returns that statement's
 * text, while GetValues_Simple runs it against the choice table's data store and returns the
 * resulting DataSet as JSON. GetValues leaves all loading to a ChoiceListUtils instance, which
 * returns the JSON itself. Each action calls WebSessionProxy.OnEndRequest on normal completion and
 * WebSessionProxy.Close after an exception, and returns an empty string whenever nothing could be
 * produced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;

using Newtonsoft.Json;

using MqUtilsNET;
using MqCenCore;
using CyneZo;
using System.Web.UI.WebControls;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Security.Cryptography;
using Entities;
using ServiceCensusCore.RequestResponseEntities;

namespace ServiceCensusCore.Controllers
{
    /// <summary> VNChoicesController - Handles choice lists</summary>
    public class VNChoicesController : Controller
    {
        const string SESSION_VAR_VEC_SESSION = "VecSessionCore";
        /// <summary>
        /// Query-string key for the field ID; a value that is not positive makes LoadChoiceTable
        /// fall back to the TBL/DS parameters.
        /// </summary>
        const string QS_FLD_ID = "FID";

        const string QS_USER_CONTEXT = "UN";

        /// <summary>
        /// Static, so one list is shared by every request; it is passed to GetSQLForChoiceTable as
        /// the default context queries and starts out empty.
        /// </summary>
        static List<ContextQuery> _defaultContextQueries = new List<ContextQuery>();



        //=== Controller Methods ==================================

        /// <summary> 
        /// (http method get) GetSQL
        /// <para>returns the SQL statement of a choice list</para>
        /// </summary>
        [AllowAnonymous]
        public string GetSQL()
        {
            string strSQL = "";

            try
            {
                // Null means no session could be obtained for this request; only a warning is
                // logged and the empty string is returned.
                MqCensusSessionCore vecSess = WebSessionProxy.Get(Request);

                if (vecSess != null)
                {
                    int projectID = 0;
                    // ResolveProjectFromURL reports false only if reading Proj throws, so in
                    // practice the project branch is normally entered.
                    if (ResolveProjectFromURL(ref projectID))
                    {
                        VNProject proj = vecSess.OpenProject(projectID, false);

                        //Call LoadChoiceTable to load a choice table based on the params in the querystring
                        ChoiceTable chTbl = LoadChoiceTable(proj);
                        if (chTbl != null)
                        {
                            int inc = 0;
                            SQLStatement sqlStmt = null;
                            // The whole query string is handed over, so parameters other than FID,
                            // TBL and DS can shape the statement; inc starts at 0 and is passed by
                            // reference; a null result leaves strSQL empty.
                            sqlStmt = ChoiceListUtils.GetSQLForChoiceTable(vecSess, proj, chTbl, Request.QueryString, _defaultContextQueries, ref inc);

                            if (sqlStmt != null)
                            {
                                strSQL = sqlStmt.GetSQL();
                            }

                        }
                        // The project is closed whether or not a choice table or statement was
                        // produced.
                        proj.Close();
                    }
                    // Called after the project work, and also when the project ID could not be
                    // resolved.
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    MqEventLog.LogWarning("VNChoicesController.GetSQL - Failed to open session");
                }



            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                // On an exception the session is closed instead of being handed to OnEndRequest.
                WebSessionProxy.Close(Request);
            }


            return strSQL;
        }

        /// <summary>
        /// Prefers a field-based choice table: FID must be positive and name a field whose
        /// choice-table data store type is defined; otherwise the table is built from TBL and DS.
        /// Exceptions are logged and give null, which the callers treat as no result.
        /// </summary>
        private ChoiceTable LoadChoiceTable(VNProject proj)
        {
            ChoiceTable choiceTbl = null;

            try
            {
                //First load the choice Table based on whether the field is defined in the QS
                Field fld = null;
                int flId = MqCenUtils.IfNullL(Request.QueryString.Get(QS_FLD_ID));
                if (flId > 0)
                {
                    fld = proj.Fields.GetField(flId);
                    // Example: FID names an existing field whose ChoiceTable_DSType is NotDefined;
                    // the field is discarded and the TBL/DS path is tried instead.
                    if (fld != null && fld.ChoiceTable_DSType == VNDataStore.DataStoreType.NotDefined)
                    {
                        //Clear the definition just in case
                        fld = null;
                    }
                }

                if (fld != null)
                {
                    //load based on field id
                    choiceTbl = new ChoiceTable(fld, proj.VNDataStores);
                }
                else
                {
                    //Try a custom choice table from the query string parameters
                    choiceTbl = LoadChoiceTableFromQS(proj);
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return choiceTbl;
        }

        /// <summary> 
        /// (http method get) GetValues
        /// <para>Gets the values for a choice list.</para>
        /// </summary>
        public string GetValues()
        {
            string choiceList = "";

            try
            {
                MqCensusSessionCore vecSess = WebSessionProxy.Get(Request);

                if (vecSess != null)
                {
                    int projectID = 0;
                    if (ResolveProjectFromURL(ref projectID))
                    {
                        // Instantiate a choice list util object to retrieve the data
                        ChoiceListUtils clUtils = new ChoiceListUtils(vecSess, projectID, MqCenUtils.IfNullL(Request.QueryString.Get(QS_FLD_ID)));

                        // Unlike GetSQL, no project or choice table is opened here; the project
                        // and field IDs go straight to ChoiceListUtils, which builds the JSON from
                        // the query string.
                        choiceList = clUtils.GetJsonForChoiceTable(Request.QueryString);
                    }
                    // Reached even if ResolveProjectFromURL failed, so the session is always
                    // released on the normal path.
                    WebSessionProxy.OnEndRequest(Request);
                }
                else
                {
                    MqEventLog.LogWarning("VNChoicesController.GetValues - Failed to open session");
                }


            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                WebSessionProxy.Close(Request);
            }
            return choiceList;
        }

        /// <summary>
        /// Gets the values in a choice list for a select2 element.
        /// Since select2 does not allow jsonp requests (It implements its own request method). We support
        /// the use of http attributes to allow CORS. (see global.asax.cs).
        /// </summary>
        /// <returns></returns>
        public string GetValues_Simple()
        {
            string choiceList = "";

            try
            {
                MqCensusSessionCore vecSess = WebSessionProxy.Get(Request);

                if (vecSess != null)
                {
                    int projectID = 0;
                    if (ResolveProjectFromURL(ref projectID))
                    {
                        VNProject proj = vecSess.OpenProject(projectID, false);

                        //Call LoadChoiceTable to load a choice table based on the params in the querystring
                        ChoiceTable chTbl = LoadChoiceTable(proj);
                        if (chTbl != null)
                        {
                            int inc = 0;
                            SQLStatement sqlStmt = null;
                            sqlStmt = ChoiceListUtils.GetSQLForChoiceTable(vecSess, proj, chTbl, Request.QueryString, _defaultContextQueries, ref inc);

                            if (sqlStmt != null)
                            {
                                // Same statement GetSQL would return for this query string; here
                                // it is executed instead of being sent back.
                                string sql = sqlStmt.GetSQL();

                                //Execute the statement against the choice table dtstore
                                //Also consider being able to query the census project (but not sure if that is advantageous)
                                DataSet dataResult = chTbl.ChoicesDataStore.ExecuteQuery(sql);
                                // Serializing a DataSet with Json.NET yields an object keyed by
                                // table name, each holding an array of row objects.
                                choiceList = JsonConvert.SerializeObject(dataResult);
                            }

                        }
                        proj.Close();
                    }
                    // Without a session nothing is logged here, unlike the other actions; the
                    // empty string is returned.
                    WebSessionProxy.OnEndRequest(Request);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                WebSessionProxy.Close(Request);
            }
            return choiceList;

        }

        #region < Private Methods >

        /// <summary>
        /// Returns the ID through the ref parameter; success is true whenever reading the Proj
        /// parameter does not throw, whatever value it yields.
        /// </summary>
        private bool ResolveProjectFromURL(ref int projectID)
        {
            bool success = false;

            try
            {
                projectID = MqCenUtils.IfNullL(Request.QueryString.Get("Proj"));
                success = true;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return success;
        }


        /// <summary>
        /// Loads a choice table based on the query sting items
        /// </summary>
        private ChoiceTable LoadChoiceTableFromQS(VNProject proj)
        {
            ChoiceTable choiceTbl = null;
            try
            {
                //Load the choice Table based on the table name and data store type defined in the QS
                string tableName = MqCenUtils.IfNull(Request.QueryString.Get("TBL"));
                // The DS value is cast straight to the enum, so any integer is accepted even if it
                // matches no named member.
                VNDataStore.DataStoreType dsType = (VNDataStore.DataStoreType)MqCenUtils.IfNullL(Request.QueryString.Get("DS"));
                // An empty TBL value yields null, which the callers treat as no choice table.
                if (tableName != "")
                {
                    //load based on table name
                    choiceTbl = new ChoiceTable(tableName, dsType, proj.VNDataStores);
                }

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return choiceTbl;
        }

        #endregion


    }

}
