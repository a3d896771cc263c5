using CyneZo;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace MqCenCore
{
    /// <summary>Why an asset is requested.</summary>
    public enum assetRequestType
    {
        request = 1,
        role = 2
    }

    /// <summary>The COM interface of the asset request manager.</summary>
    [ComVisible(true)]
    public interface IVNAssetMgr
    {
        bool Fulfill(int iAllocatedAssetID, int iRequestActionID, IMqCenApp cenApp, ref string sMsg);
        int GenerateRequestAction(int iAssetType, int iAssetID, CMqDataStore dsAssetsDat, CMqProject oActionsProj, assetRequestType iRequestType);
    }

    /// <summary>The COM interface of the bulk asset figures.</summary>
    [ComVisible(true)]
    public interface IVNAssetAllocation
    {
        bool SetAllocatedTotals(int lngAssetID, CMqProject objAssetProject);
    }

    public static class AssetType
    {
        /// <summary>What is done with an approved request for an asset of the type (an asset type's Allocation_Rule).</summary>
        public enum RequestAllocationRuleType
        {
            None = 0,
            Assign_to_Requestor = 1,
            Create_without_Ownership = 2,
            Create_with_Requestor_as_Owner = 3
        }

        /// <summary>Which requests for the type need approval (an asset type's Approval_Needed_For).</summary>
        public enum ApprovalNeededFor
        {
            Requests = 1,
            Roles = 2,
            Requests_and_Roles = 3
        }
    }

    /// <summary>The fields of a purchase line (records of the assets project's data store).</summary>
    public static class PurchaseLineItem
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField ID = new DeclaredDtsField(9, "nID");
            public static readonly DeclaredDtsField Quantity = new DeclaredDtsField(43, "Quantity");
            public static readonly DeclaredDtsField Total = new DeclaredDtsField(59, "Total");
        }
    }

    /// <summary>
    /// An action of the Actions project that requests assets: the request (a record of the
    /// assets project, Asset_Request_ID), its status, and how many assets were given for it.
    /// </summary>
    public class RequestAction
    {
        /// <summary>The status of a request all of whose assets were given.</summary>
        public const int StatusFulfilled = 23;
        private const int StatusApproved = 20;

        private readonly VNProject _assets;
        private readonly VNProject _actions;
        private DtsRecord _record;

        public RequestAction(VNProject assets, VNProject actions, int actionID)
        {
            _assets = assets;
            _actions = actions;
            ID = actionID;
        }

        public int ID { get; private set; }
        public int AssetRequestID { get; private set; }
        public int RequestedAssetTypeID { get; private set; }
        public int Status { get; private set; }

        public void Load()
        {
            _record = _actions.Records.GetRecord(ID);
            AssetRequestID = _record?.GetFieldValueL(VNAction.DtsFields.Asset_Request_ID) ?? 0;
            RequestedAssetTypeID = _record?.GetFieldValueL(VNAction.DtsFields.RequestedAssetType) ?? 0;
            Status = _record?.GetFieldValueL(VNAction.DtsFields.Status) ?? 0;
        }

        public int GetNumFulfilled()
        {
            return _record?.GetFieldValueL(VNAction.DtsFields.Number_Fulfilled) ?? 0;
        }

        /// <summary>Saves how many assets were given (the request is fulfilled when all were) and the new one's ID.</summary>
        public void UpdateFulfillment(int numFulfilled, int numRequested, int allocatedAssetID)
        {
            FieldValueCollection values = _record.FieldValuesToSave();
            values.Add(VNAction.DtsFields.Number_Fulfilled, numFulfilled);
            var allocated = new MultiChoiceValues(_record.GetFieldValueS(VNAction.DtsFields.Allocated_Assets));
            allocated.Values.Add(allocatedAssetID.ToString());
            values.Add(VNAction.DtsFields.Allocated_Assets, allocated.GetValue());
            if (numFulfilled >= numRequested)
            {
                values.Add(VNAction.DtsFields.Status, StatusFulfilled);
            }
            _record.Update(values);
            Load();
        }

        /// <summary>
        /// An approved request whose asset type's rule creates the asset waits for nothing: its
        /// status becomes the rule's (created without or with the requester as owner).
        /// </summary>
        public void ChangeStatusIfWaiting(VNProject assetsProject)
        {
            if (Status != StatusApproved || RequestedAssetTypeID <= 0)
            {
                return;
            }
            var rule = (AssetType.RequestAllocationRuleType)new DtsRecord(assetsProject.Session, assetsProject, RequestedAssetTypeID).GetFieldValueL(Asset.DtsFields.Allocation_Rule);
            if (rule == AssetType.RequestAllocationRuleType.Create_without_Ownership || rule == AssetType.RequestAllocationRuleType.Create_with_Requestor_as_Owner)
            {
                _record.UpdateField(VNAction.DtsFields.Status.ID, rule == AssetType.RequestAllocationRuleType.Create_without_Ownership ? 21 : 22);
                Load();
            }
        }
    }

    /// <summary>The asset request actions of the Actions project.</summary>
    public class RequestActions
    {
        private readonly VNProject _assets;
        private readonly VNProject _actions;

        public RequestActions(VNProject assets, VNProject actions)
        {
            _assets = assets;
            _actions = actions;
        }

        /// <summary>The requests not yet fulfilled.</summary>
        public IEnumerable<RequestAction> GetPendingFulfillment()
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(VNAction.DtsFields.UsageType.Name, (int)VNAction.ActionUsageType.Asset_Request);
            sql.AddNotEqualCondition(VNAction.DtsFields.Status.Name, RequestAction.StatusFulfilled);
            return _actions.Records.GetIDs(sql).Select(id =>
            {
                var action = new RequestAction(_assets, _actions, id);
                action.Load();
                return action;
            }).ToList();
        }
    }

    /// <summary>Gives assets of a project to people.</summary>
    public class AssetAllocator
    {
        private readonly VNProject _project;

        public AssetAllocator(VNProject project)
        {
            _project = project;
        }

        /// <summary>The assets are allocated to the person; false when one could not be.</summary>
        public bool Assign(UserAccount person, int[] assetIDs)
        {
            FieldValueCollection values = _project.FieldValuesToSave();
            values.Add(Asset.DtsFields.Allocated_To_Person, person.ID);
            return assetIDs.All(id => _project.Records.GetRecord(id)?.Update(values) == true);
        }

        /// <summary>
        /// An asset of the type for the person, as the type's allocation rule says: one in stock
        /// and allocated to no one given to the person (when none is, a new one if
        /// createWhenNoneInStock), or a new one, the person's or no one's. Its ID; 0 with the
        /// reason when there is none.
        /// </summary>
        public int AssignBasedOnAllocationRule(int assetTypeID, int personID, bool createWhenNoneInStock, out string reason)
        {
            reason = "";
            var rule = (AssetType.RequestAllocationRuleType)new DtsRecord(_project.Session, _project, assetTypeID).GetFieldValueL(Asset.DtsFields.Allocation_Rule);
            FieldValueCollection values = _project.FieldValuesToSave();
            switch (rule)
            {
                case AssetType.RequestAllocationRuleType.Assign_to_Requestor:
                    var sql = new SQLStatementBuilder();
                    sql.AddEqualCondition(Asset.DtsFields.AssetType, assetTypeID);
                    sql.AddEqualCondition(Asset.DtsFields.Status, (int)Asset.StatusLifeCycle.Ready);
                    sql.AddCondition_IsNull(Asset.DtsFields.Allocated_To_Person);
                    int inStock = _project.Records.GetIDs(sql).FirstOrDefault();
                    if (inStock > 0)
                    {
                        values.Add(Asset.DtsFields.Allocated_To_Person, personID);
                        _project.Records.GetRecord(inStock).Update(values);
                        return inStock;
                    }
                    if (!createWhenNoneInStock)
                    {
                        reason = "No asset of type " + assetTypeID + " is in stock";
                        return 0;
                    }
                    values.Add(Asset.DtsFields.Allocated_To_Person, personID);
                    break;
                case AssetType.RequestAllocationRuleType.Create_with_Requestor_as_Owner:
                    values.Add(Asset.DtsFields.Allocated_To_Person, personID);
                    break;
                case AssetType.RequestAllocationRuleType.Create_without_Ownership:
                    break;
                default:
                    reason = "Asset type " + assetTypeID + " has no allocation rule";
                    return 0;
            }
            int id = new AssetCreator(_project).Create(assetTypeID, values, out UpdatableDtsRecord.UpdateResults results);
            reason = results.Message;
            return id;
        }

        /// <summary>
        /// A new asset made from a request: of the requested type, with the request's name; when
        /// the type's rule says so, allocated to the person it was requested for. Its ID (0 when
        /// none was made).
        /// </summary>
        public int ProcessRequestedAsset(Asset request)
        {
            DtsRecord requestRecord = request.Record;
            int type = requestRecord?.GetFieldValueL(Asset.DtsFields.AssetType) ?? 0;
            if (type <= 0)
            {
                return 0;
            }
            FieldValueCollection values = _project.FieldValuesToSave();
            values.Add(Asset.DtsFields.Name, requestRecord.GetFieldValueS(Asset.DtsFields.Name));
            var rule = (AssetType.RequestAllocationRuleType)new DtsRecord(_project.Session, _project, type).GetFieldValueL(Asset.DtsFields.Allocation_Rule);
            if (rule == AssetType.RequestAllocationRuleType.Create_with_Requestor_as_Owner)
            {
                values.Add(Asset.DtsFields.Allocated_To_Person, requestRecord.GetFieldValueL(Asset.DtsFields.Allocated_To_Person));
            }
            return new AssetCreator(_project).Create(type, values, out UpdatableDtsRecord.UpdateResults results);
        }
    }
}
