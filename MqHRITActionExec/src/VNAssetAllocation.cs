/*
 * Recomputes the stock figures of a bulk asset record and writes them back in one update.
 * SetAllocatedTotals opens a trusted session from the service logon file and the asset project,
 * then hands off to SetBulkAssetAllocatedTotals, which calls GetTotals. GetTotals sums quantity
 * and cost over the purchase line items linked to the asset through the asset-purchase table. It
 * also sums the quantities of assets that name this one as their bulk asset and are not deleted or
 * returned, then derives current stock, average unit cost and amount to order. The two summing
 * helpers log and rethrow, so a failure makes GetTotals return false and nothing is written.
 */
namespace MqHRITActionExec
{
    using System;
    using System.Data;

    using MqCenCore;

    using CyneZo;
    using MqCenInt;
    using MqCenX20;
    using MqDBTools404;
    using MqUtilsNET;


    public class VNAssetAllocation : IVNAssetAllocation
    {
        /// <summary>
        /// Returns true only when the session opens and the totals are written; a session that
        /// fails to open is logged as a warning and gives false.
        /// </summary>
        public bool SetAllocatedTotals(int lngAssetID, CMqProject objAssetProject)
        {
            bool bRetVal = false;

            try
            {
                MqEventLog.LogInformation("SetAllocatedTotals - Start");
                MqCensusSessionCore cenSess = new MqCensusSessionCore();
                var logInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (cenSess.OpenTrustedSession(logInfo.User, logInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode))
                {
                    var assetProject = cenSess.OpenProject(VNProject.ProjTemplate.CenAsset);
                    // SetBulkAssetAllocatedTotals catches its own exceptions, so the project and
                    // session below are still closed when the update fails.
                    bRetVal = SetBulkAssetAllocatedTotals(lngAssetID, assetProject);
                    assetProject.Close();
                    cenSess.CloseSession();
                    MqEventLog.LogInformation("SetAllocatedTotals - End");
                }
                else
                {
                    MqEventLog.LogWarning("In SetAllocatedTotals, failed to open session");
                }
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
            }
            return bRetVal;
        }

        /// <summary>
        /// For callers that already hold an open asset project; returns false for a non-positive
        /// ID, a failed total calculation or any exception.
        /// </summary>
        public bool SetBulkAssetAllocatedTotals(int lngAssetID, VNProject assetProject)
        {
            try
            {
                int lngTotalAllocated, lngCurrSt, lngTotalPurchased;
                decimal costTotal, avgUnitCost;
                int lngAmountToOrder;
                bool bRetVal = false;

                lngTotalAllocated = lngCurrSt = lngTotalPurchased = 0;
                costTotal = avgUnitCost = 0;
                lngAmountToOrder = 0;

                // The ID check short-circuits, so zero or negative IDs skip every query.
                if (lngAssetID > 0 &&
                    GetTotals(ref lngCurrSt, ref lngTotalAllocated, ref lngTotalPurchased, ref costTotal, ref avgUnitCost, ref lngAmountToOrder, lngAssetID, assetProject))
                {
                    FieldValueCollection values = new FieldValueCollection(assetProject);
                    values.Add(Asset.DtsFields.Current_Quantity, lngCurrSt);
                    values.Add(Asset.DtsFields.Total_Allocated, lngTotalAllocated);
                    values.Add(Asset.DtsFields.Total_Purchased, lngTotalPurchased);
                    // Money values are rounded to two places on write; Math.Round defaults to
                    // banker's rounding, so 2.125 becomes 2.12, and 100 / 3 = 33.333... becomes
                    // 33.33.
                    values.Add(Asset.DtsFields.Total_Costs_Over_Time, Math.Round(costTotal, 2));
                    values.Add(Asset.DtsFields.Average_Total_Cost_Per_Unit, Math.Round(avgUnitCost, 2));
                    values.Add(Asset.DtsFields.Amount_to_Order, lngAmountToOrder);

                    MqEventLog.LogInformation("Call update rec " + lngAssetID + " with " + values.ToStringIDs(false));
                    assetProject.Records.Update(lngAssetID, values);

                    bRetVal = true;
                }
                return bRetVal;
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                return false;
            }
        }

        /// <summary>
        /// Results come back through the ref parameters. Example: purchases of 10 units costing
        /// 255.50 in total, 4 units allocated and a maximum of 12 give average 25.55, current stock
        /// 6 and amount to order 6; with a maximum of 5 the order would be -1 and is clamped to 0.
        /// </summary>
        private bool GetTotals(ref int lngCurrentStock, ref int lngTotalAllocated, ref int lngTotalPurchased,
                                                                ref decimal costTotal, ref decimal avgUnitCost, ref int lngAmountToOrder, 
                                                                int assetID, VNProject assetProject)
        {
            try
            {
                int lngReqdQty;

                // Every output is zeroed first, so values the caller passed in never carry into
                // the result.
                lngReqdQty = 0;
                lngTotalPurchased = 0;
                lngCurrentStock = 0;
                lngTotalAllocated = 0;
                costTotal = 0;
                avgUnitCost = 0;
                lngAmountToOrder = 0;

                // Failures in the two helpers are logged and reach the catch below, so GetTotals
                // returns false and nothing is written.
                lngTotalPurchased = GetTotalPurchased(ref costTotal, assetID, assetProject); 
                lngTotalAllocated = GetTotalAllocated(assetID, assetProject);

                // the required quantity is the asset's maximum quantity
                DtsRecord record = assetProject.Records.GetRecord(assetID, false);
                // When the record can't be loaded the required quantity stays 0, so an order is
                // only suggested if stock is negative.
                if (record != null)
                {
                    lngReqdQty = record.GetFieldValueL(Asset.DtsFields.Maximum_Quantity);
                }
                // The guard avoids a division by zero; with no purchases the average stays 0.
                if (lngTotalPurchased > 0) { avgUnitCost = costTotal / lngTotalPurchased; }
                // Stock goes negative when more is allocated than purchased: 3 purchased and 5
                // allocated gives -2, and with a maximum of 4 the amount to order becomes 6.
                lngCurrentStock = lngTotalPurchased - lngTotalAllocated;
                lngAmountToOrder = lngReqdQty - lngCurrentStock;
                // amount to order can't be negative
                if (lngAmountToOrder < 0)
                {
                    lngAmountToOrder = 0;
                }
                return true;
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                return false;
            }
        }

        /// <summary>
        /// Returns the summed quantity and sets costTotal to the summed line totals, both 0 when
        /// the asset has no purchase links.
        /// </summary>
        private int GetTotalPurchased(ref decimal costTotal, int assetID, 
            VNProject assetProject)
        {
            try
            {
                int lngTotalQty = 0;
                // Reset here because costTotal is accumulated with += in the loop below.
                costTotal = 0;

                int[] purchaseIDs = GetRelPurchases(assetID, assetProject);

                // A null ID list skips the query and leaves both totals at 0.
                if (purchaseIDs != null)
                {
                    SQLStatementBuilder sqlBuild = new SQLStatementBuilder();
                    string[] strFlds = new string[] { PurchaseLineItem.DtsFields.Quantity.Name, PurchaseLineItem.DtsFields.Total.Name };
                    sqlBuild.Select(strFlds, "tblDts");
                    // Selects quantity and total from tblDts for just the purchase IDs found, run
                    // against the cenDat data store rather than through the project's own query.
                    sqlBuild.AddINCondition(PurchaseLineItem.DtsFields.ID.Name, purchaseIDs);

                    DataSet ds = assetProject.DataStore(VNDataStore.DataStoreType.cenDat).ExecuteQuery(sqlBuild);
                    if (ds != null)
                    {
                        foreach (DataRow tRow in ds.Tables[0].Rows)
                        {
                            lngTotalQty += VNDataRow.GetL(tRow, PurchaseLineItem.DtsFields.Quantity.Name);
                            costTotal += VNDataRow.GetC(tRow, PurchaseLineItem.DtsFields.Total.Name);
                        }
                    }
                }
                MqEventLog.LogInformation("Total purchased for asset " + assetID + "=" + lngTotalQty +
                    ". Total cost=" + costTotal);
                return lngTotalQty;
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                // The bare throw keeps the original stack trace; GetTotals then logs the error
                // again and returns false.
                throw;
            }
        }

        /// <summary>
        /// Sums Quantity over asset records in the same project whose Related_Bulk_Asset is this
        /// asset, skipping status Deleted_or_Returned, so returned items no longer reduce current
        /// stock.
        /// </summary>
        private int GetTotalAllocated(int assetID, VNProject assetProject)
        {
            try
            {
                int lngTotalQty = 0;
                SQLStatementBuilder sqlBuild = new SQLStatementBuilder();
                sqlBuild.Select(Asset.DtsFields.Quantity.Name, "tblDts");
                sqlBuild.AddEqualCondition(Asset.DtsFields.Related_Bulk_Asset, assetID);
                sqlBuild.AddNotEqualCondition(Asset.DtsFields.Status, (long)Asset.AssetStatusType.Deleted_or_Returned);

                DataSet ds = assetProject.ExecuteQuery(sqlBuild);
                if (ds != null)
                {
                    foreach (DataRow tRow in ds.Tables[0].Rows)
                    {
                        lngTotalQty += VNDataRow.GetL(tRow, Asset.DtsFields.Quantity.Name);
                    }
                }

                MqEventLog.LogInformation("Total allocated for asset " + assetID + "=" + lngTotalQty);
                return lngTotalQty;
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                throw;
            }
        }

        // for an asset, get all the purchase relationships
        private int[] GetRelPurchases(int lngAssetID, VNProject objAssetProject)
        {
            try
            {
                string strSQL;
                // Each tblAssetPurch row whose nID is the asset gives one purchase record ID in
                // nRelID.
                strSQL = "SELECT [nRelID] FROM [tblAssetPurch] WHERE [nID]=" + lngAssetID;
                return objAssetProject.DataStore(VNDataStore.DataStoreType.cenDat).Execute_GetIDs(strSQL);
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                throw;
            }
        }


    }
}
