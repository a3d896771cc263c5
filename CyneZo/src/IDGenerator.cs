/*
 * Hands out new integer IDs for tables, either as the current maximum in a column plus one or from
 * a counter row in an IDs table. GetNextID(string, ...) fills an IDGeneratorParams for the
 * counter-table scheme and passes it to GetNextID(IDGeneratorParams, ...), which chooses the
 * scheme. GetNewID_FromTable reads and advances the counter. Add creates a table's counter row,
 * seeded from the table's own highest nID; without that row, GetNewID_FromTable starts the counter
 * at 1.
 */
using System;
using MqDBTools404;
using MqUtilsNET;



namespace CyneZo
{
    public class IDGeneratorParams
    {
        #region Enums

        public enum cenNewIDMechanism
        {
            cenGetNewID_NextMax = 1,
            cenGetNewID_CustomFunction = 2,
            cenGetNewID_None = 3,
            cenGetNewID_FromTable = 4
        }
        #endregion Enums

        /// <summary>
        /// NewIDMechanism picks the scheme; the other properties name the table, column and filter
        /// that scheme reads.
        /// </summary>
        public cenNewIDMechanism NewIDMechanism { get; set; }
        public string IDsTableName { get; set; }
        public string IDsFieldName { get; set; }
        public SQLStatementBuilder IDsFilterWhere { get; set; }
        public VNDataStore.DataStoreType IDsTableDSType { get; set; }
    }

    public class IDGenerator
    {
        private const int NEXT_ID_INCREMENT = 1;
        private const int FIRST_DEFAULT_ID = 1;

        private const string TBL_NEXT_ID = "tblNextID";
        private const string FLD_NEXT_ID_NAME = "tName";
        private const string FLD_NEXT_ID_ID = "nID";

        public static int GetNextID(string tableName, VNDataStore dsSource)
        {
            IDGeneratorParams iparams = new IDGeneratorParams();

            iparams.NewIDMechanism = IDGeneratorParams.cenNewIDMechanism.cenGetNewID_FromTable;
            iparams.IDsFieldName = FLD_NEXT_ID_ID;
            iparams.IDsTableName = TBL_NEXT_ID;

            // Custom queries draw from the nNewQueryID column of tblNextObjectID with no filter,
            // so that table's rows as a whole form the counter. Every other table uses its own row
            // in tblNextID, found by tName.
            if (tableName == "tblSystemCustomQueries")
            {
                iparams.IDsFieldName = "nNewQueryID";
                iparams.IDsTableName = "tblNextObjectID";
            }
            else
            {
                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.AddEqualCondition(FLD_NEXT_ID_NAME, tableName);
                iparams.IDsFilterWhere = sql;
            }
            iparams.IDsTableDSType = VNDataStore.DataStoreType.cenDef;

            return IDGenerator.GetNextID(iparams, dsSource);
        }

        /// <summary>
        /// Returns 0 for CustomFunction and None, since no case handles them.
        /// </summary>
        public static int GetNextID(IDGeneratorParams newIDGenParams, VNDataStore dsSource)
        {
            int intNewID = 0;

            switch (newIDGenParams.NewIDMechanism)
            {
                case IDGeneratorParams.cenNewIDMechanism.cenGetNewID_NextMax:
                    {
                        CMQADOUtilities objMQAdoUtil = new CMQADOUtilities();
                        MqDBTools404.cenDSConnectionReturnEnum dsConnect = cenDSConnectionReturnEnum.cenDSEnsureOpenConnection;
                        string strTableName = newIDGenParams.IDsTableName;
                        string strFieldName = newIDGenParams.IDsFieldName;
                        // IDsFilterWhere must be set for this scheme, because its where text is
                        // read directly. Example: a maximum of 57 under that filter gives 58.
                        string strWhere = newIDGenParams.IDsFilterWhere.WhereCondition;
                        ADODB.Connection conn = dsSource.MQDataStore.GetConnection(ref dsConnect);

                        intNewID = objMQAdoUtil.GetMaxID(ref conn, ref strTableName, ref strFieldName, ref strWhere) + NEXT_ID_INCREMENT;
                    } break;
                case IDGeneratorParams.cenNewIDMechanism.cenGetNewID_FromTable:
                    {
                        intNewID = GetNewID_FromTable(dsSource, newIDGenParams.IDsTableName, newIDGenParams.IDsFieldName, newIDGenParams.IDsFilterWhere);
                    } break;
            }

            return intNewID;
        }

        /// <summary>
        /// Reads the counter column sorted ascending, returns the lowest value and then moves the
        /// counter on. A filter passed in is reused, so the select and the insert, update or delete
        /// that follows all share it.
        /// </summary>
        private static int GetNewID_FromTable(VNDataStore dsSource, string strIDTable, string strIDField, SQLStatementBuilder sqlWhere = null)
        {
            int intNewID = 0;

            try
            {
                System.Data.DataSet dsI;

                SQLStatementBuilder sql;
                if (sqlWhere == null)
                {
                    sql = new SQLStatementBuilder();
                }
                else
                {
                    sql = sqlWhere;
                }

                sql.Select(strIDField, strIDTable);
                sql.Sort(strIDField);

                dsI = dsSource.ExecuteQuery(sql);

                // No counter yet: ID 1 is returned and a row holding 2 is created for the next
                // call.
                if (dsI.Tables[0].Rows.Count == 0)
                {
                    intNewID = FIRST_DEFAULT_ID;

                    // The builder keeps the counter's filter, so the new row is written with the
                    // counter's name and the update and delete below touch only its rows.
                    sql.Start_Insert(strIDTable);
                    sql.AddInsertField(strIDField, intNewID + NEXT_ID_INCREMENT);
                    sql.FinishInsert();
                    dsSource.ExecuteNonQuery(sql);
                }
                else
                {
                    //This table has records, so we first get the value
                    intNewID = VNDataRow.GetL(dsI.Tables[0].Rows[0], strIDField);

                    //One record could be:
                    //1. for the next ID (normal)
                    //2. an Orphan because a record has gotten removed from one of the tables
                    //In this case we want to change the existing row in the ids table to
                    //the next id value
                    if (dsI.Tables[0].Rows.Count == 1)
                    {
                        // Example: a single row holding 40 returns 40 and is updated to 41.
                        sql.Start_Update(strIDTable);
                        sql.AddUpdateSet(strIDField, intNewID + NEXT_ID_INCREMENT);
                        dsSource.ExecuteScalar(sql);
                    }
                    else
                    {
                        //Multiple orphans~delete the bad orphan(s)
                        sql.Start_Delete(strIDTable);
                        sql.AddEqualCondition(strIDField, intNewID);
                        dsSource.ExecuteScalar(sql);
                    }
                }
            }
            catch (Exception ex)
            {
                // No ID could be taken: 0, which callers read as none.
                MqEventLog.LogError(ex);
                intNewID = 0;
            }

            return intNewID;
        }

        /// <summary>
        /// Creates the tblNextID row for a table when none exists, starting at 10000 or above.
        /// Example: a table whose highest nID is 250 starts at 10000, and one at 12000 starts at
        /// 12001. Errors are caught and not reported.
        /// </summary>
        public static void Add(string tableName, VNDataStore dsDef)
        {
            try
            {
                DBTable objTable = dsDef.GetTable(tableName);
                DBTable objTblNextID = dsDef.GetTable(TBL_NEXT_ID);

                SQLStatementBuilder sql = new SQLStatementBuilder();
                sql.AddEqualCondition(FLD_NEXT_ID_NAME, tableName);

                if (!objTblNextID.RecordExists(sql))
                {
                    // Takes the highest nID of the target table itself, so the counter begins
                    // above IDs already in use there.
                    int intMax = objTable.GetMax(FLD_NEXT_ID_ID);
                    int intNextID = 0;

                    if (intMax < 10000)
                    {
                        intNextID = 10000;
                    }
                    else
                    {
                        intNextID = intMax + NEXT_ID_INCREMENT;
                    }

                    sql = new SQLStatementBuilder();
                    sql.Start_Insert(TBL_NEXT_ID);
                    sql.AddInsertField(FLD_NEXT_ID_NAME, tableName);
                    sql.AddInsertField(FLD_NEXT_ID_ID, intNextID);
                    sql.FinishInsert();
                    dsDef.ExecuteQuery(sql);
                }
            }
            catch (Exception) { }
        }
    }
}
