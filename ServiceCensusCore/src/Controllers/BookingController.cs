/*
 * An MVC controller that stores and returns one reference string per id in the tblBookingRef table
 * of a project's cenDat data store. Complete opens its own trusted service session and inserts the
 * start query value under the id, creating the table first if needed; it always answers an empty
 * string. CheckStatus uses the caller's web session and returns the stored value for the id, or an
 * empty string. Every failure is logged and swallowed, so a caller cannot tell an error from an
 * empty answer.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    public class BookingController : Controller
    {
        /// <summary>
        /// These names must match the literal CREATE TABLE statement in CreateBookingTable.
        /// </summary>
        private const string TBL_BOOKING_REF = "tblBookingRef";

        private const string FLD_VZ_ID = "vzID";
        private const string FLD_REF_VAL = "refVal";


        #region tablet
        [HttpGet]
        public string Complete(string project, string id)
        {
            string ret = "";

            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                // When the trusted session does not open, nothing is stored, yet the session is
                // still closed below.
                if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode))
                {
                    VNProject proj = session.Projects.Get(project);

                    // The stored value comes from the request's start query parameter, not from
                    // the action's arguments.
                    string startStr = MqCenUtils.IfNull(Request.QueryString.Get("start"));

                    EnterBooking(id, startStr, proj);
                }

                session.CloseSession();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return ret;
        }

        [HttpGet]
        public string CheckStatus(string project, string id)
        {
            string ret = "";

            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);
                VNProject proj = session.Projects.Get(project);

                ret = GetBooking(id, proj);

                // The value found is also written to the information log.
                MqEventLog.LogInformation("ret=" + ret);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }

            return ret;
        }

        private void EnterBooking(string id, string bookingInfo, VNProject proj)
        {
            try
            {
                DBTable bookingTable = new DBTable(proj.DataStore(VNDataStore.DataStoreType.cenDat), TBL_BOOKING_REF);

                // The table is created on the first insert. GetBooking never creates it and
                // returns empty while it is absent.
                if (!bookingTable.Exists())
                {
                    CreateBookingTable(proj);
                }

                SQLStatementBuilder stmtBuilder = new SQLStatementBuilder();

                stmtBuilder.Start_Insert(TBL_BOOKING_REF);
                stmtBuilder.AddInsertField(FLD_VZ_ID, id);
                stmtBuilder.AddInsertField(FLD_REF_VAL, bookingInfo);
                // Each call adds a new row, so repeated calls for one id leave several rows.
                stmtBuilder.FinishInsert();

                proj.ExecuteNonQuery(stmtBuilder);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void CreateBookingTable(VNProject proj)
        {
            // Both columns are nullable varchar(255) with no key, which is why one id may have
            // many rows.
            string sql = "CREATE TABLE [tblBookingRef]( " +
                            "[vzID] [varchar] (255) NULL, " +
                            "[refVal] [varchar] (255) NULL)";

            proj.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteNonQuery(sql, 0);
        }

        private string GetBooking(string id, VNProject proj)
        {
            string retStr = "";

            try
            {
                DBTable bookingTable = new DBTable(proj.DataStore(VNDataStore.DataStoreType.cenDat), TBL_BOOKING_REF);

                if (bookingTable.Exists())
                {
                    SQLStatementBuilder stmtBuilder = new SQLStatementBuilder();

                    stmtBuilder.Select(FLD_REF_VAL, TBL_BOOKING_REF);
                    stmtBuilder.AddEqualCondition(FLD_VZ_ID, id);

                    DataSet ds = proj.ExecuteQuery(stmtBuilder);
                    // No row gives an empty string, the same as a missing table or a caught error.
                    // With several rows, Rows[0] is whichever the query returns first, since no
                    // order is set.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        retStr = VNDataRow.Get(ds.Tables[0].Rows[0], FLD_REF_VAL);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }

            return retStr;
        }
        #endregion

    }
}
