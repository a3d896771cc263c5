/*
 * Turns asset requests into approval actions and fulfills approved ones. GenerateRequestAction
 * reads the requested asset record and its asset type record, gathers submitter, requested-for
 * person, owner, per-level voters, priority, work team, status and minimum voters into one field
 * collection, adds name, approval question and summary from a template action record, and creates
 * the action. Fulfill copies a requested asset's details onto an allocated asset, assigns it to
 * the requested person and raises the action's fulfilled count. HandlePendingRequests creates
 * allocated assets for actions pending fulfillment and records them. The helpers share the
 * _session field: GenerateRequestAction opens it through Initialize and drops it through
 * Terminate, and Fulfill replaces it with a session over the given app.
 */
namespace MqHRITActionExec
{
    using System;
    using System.Linq;
    using System.Data;

    using MqCenCore;

    using CyneZo;
    using MqCenInt;
    using MqCenX20;
    using MqDBTools404;
    using MqUtilsNET;


    public partial class VNAssetMgr : IVNAssetMgr
    {
        /// <summary>
        /// Record ID of the action in the Actions project whose name, approval question and summary
        /// are copied into each generated request action.
        /// </summary>
        private const int AssetRequestActionTemplateID = 366;

        /// <summary>
        /// Values written to the action's Status field: 14 to 16 mark the first approval level that
        /// got voters, 20 is set when no level has voters or the rule assigns to the requestor, and
        /// 21 and 22 come from the allocation rule; HandlePendingRequests only allocates for 21 and
        /// 22.
        /// </summary>
        private const int StatusAwaitingApproval = 14;
        private const int StatusAwaitingLevel2Approval = 15;
        private const int StatusAwaitingLevel3Approval = 16;
        private const int StatusApproved = 20;
        private const int StatusApprovedCreateWithNoOwnership = 21;
        private const int StatusApprovedCreateWithOwnerAssigned = 22;

        /// <summary>
        /// Creates a session only when none is held, so repeated calls reuse the same one until
        /// Terminate clears it.
        /// </summary>
        private void Initialize()
        {
            if (_session == null)
            {
                _session = new MqCensusSessionCore();
                var logInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                _session.OpenTrustedSession(logInfo.User, logInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode);
            }
        }

        /// <summary>
        /// Closes the session and drops it, so a later Initialize opens a new one.
        /// </summary>
        private void Terminate()
        {
            if (_session != null)
            {
                _session.CloseSession();
                _session = null;
            }
        }

        /// <summary>
        /// Returns true only when the allocated asset is assigned to the requested person. sMsg is
        /// set when the record can't load, the request is already fulfilled or the copy fails; when
        /// the request names no person or the assignment returns false, the copy and fulfillment
        /// update still run and false comes back with an empty message.
        /// </summary>
        public bool Fulfill(int iAllocatedAssetID, int iRequestActionID, IMqCenApp cenApp, ref string sMsg)
        {
            try
            {
                sMsg = "";
                bool bRet = false;
                _session = new MqCensusSessionCore(cenApp);
                // The app's current project ID is saved first so the same project can be reopened
                // through cenApp at the end of the try.
                object oPrevPrj = cenApp.CurrentProject.ProjectID;
                var allocProj = _session.Projects.Get(VNProject.ProjTemplate.CenAsset);
                var actionsProj = _session.Projects.Get(VNProject.ProjTemplate.Actions);
                // The loaded request action supplies the requested asset record ID and how many
                // assets have already been allocated against it.
                var reqAct = new RequestAction(allocProj, actionsProj, iRequestActionID);
                reqAct.Load();
                int iAssetRequestID = reqAct.AssetRequestID;
                int iNumFulfilled = reqAct.GetNumFulfilled();
                var rec = allocProj.Records.GetRecord(iAssetRequestID, false);
                if (rec != null)
                {
                    int iNumRqst = rec.GetFieldValueL(Asset.DtsFields.Number_Requested);
                    // Example: 3 requested and 2 fulfilled passes and the count becomes 3; with 3
                    // already fulfilled the request is refused with a message.
                    if (iNumFulfilled < iNumRqst)
                    {
                        // copy record details to allocated record
                        if (CopyTo(iAssetRequestID, iAllocatedAssetID, allocProj.MqProject))
                        {
                            // allocate to requested user & update fulfillment 
                            int empID = rec.GetFieldValueL(Asset.DtsFields.Allocated_To_Person);
                            var employee = new UserAccount(_session, empID);
                            // The person ID must be positive; with 0 no assignment is made and
                            // bRet stays false.
                            if (employee != null && (empID > 0))
                            {
                                bRet = (new AssetAllocator(allocProj)).Assign(employee, new int[] { iAllocatedAssetID });
                            }
                            // update action fulfillment if iRequestActionID > 0
                            if (iRequestActionID > 0)
                            {
                                // Fulfillment is recorded after a successful copy even if the
                                // assignment above returned false.
                                reqAct.UpdateFulfillment(iNumFulfilled + 1, iNumRqst, iAllocatedAssetID);
                            }
                        }
                        else
                        {
                            sMsg = "Unable to copy the requested asset details to the asset.";
                        }
                    }
                    else
                    {
                        sMsg = "The requested number of assets have already been fulfilled.";
                    }
                }
                else
                {
                    sMsg = "Unable to load asset record " + iAssetRequestID;
                }

                // Only explanatory messages are logged here as warnings; exceptions are logged as
                // errors in the catch, which also hands their text back through sMsg.
                if (sMsg != "")
                {
                    MqEventLog.LogWarning("VNAssetMgr.Fulfill: " + sMsg);
                }
                // restore project
                var tx = false;
                cenApp.OpenProject(ref oPrevPrj, ref tx);

                return bRet;
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                sMsg = tEx.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns the new action's ID, or 0 when no field value was mapped or an exception occurs.
        /// </summary>
        public int GenerateRequestAction(int iAssetType, int iAssetID, CMqDataStore dsAssetsDat,
                                            CMqProject oActionsProj, assetRequestType iRequestType)
        {
            int iActionID = 0;

            try
            {
                Initialize();

                if (_session != null)
                {
                    MqEventLog.LogInformation("GenerateRequestAction for " + iAssetID);

                    int iRequestedForID = 0;
                    string assetTypeName = "";
                    var assetValues = new FieldValueCollection(_session.Projects.Get(VNProject.ProjTemplate.Actions));

                    // Fills submitter and requested-for person from the requested asset and
                    // returns that person's ID, which the next call uses to check group exemptions
                    // from approval.
                    SetMappedAssetRequestActionVals(iAssetID, assetValues, ref iRequestedForID);

                    SetMappedAssetTypeRequestActionVals(iAssetType, assetValues, iRequestedForID, iRequestType, iAssetID, ref assetTypeName);

                    // Both helpers log and swallow their exceptions, so this check keeps an action
                    // from being created when nothing at all was mapped.
                    if (assetValues.Count > 0)
                    {
                        var actionTemplate = new DtsRecord(_session, _session.Projects.Get(VNProject.ProjTemplate.Actions), AssetRequestActionTemplateID);
                        if (actionTemplate != null)
                        {
                            assetValues.Add(VNAction.DtsFields.Name, actionTemplate.GetFieldValueS(VNAction.DtsFields.Name));
                            assetValues.Add(VNAction.DtsFields.ApprovalQuestion, actionTemplate.GetFieldValueS(VNAction.DtsFields.ApprovalQuestion));
                            string[] args = new string[] { assetTypeName };
                            // The template's summary is a format string whose only argument is the
                            // asset type name returned by the helper above.
                            assetValues.Add(VNAction.DtsFields.Summary, MqCenUtils.FormatString(actionTemplate.GetFieldValueS(VNAction.DtsFields.Summary), args));
                        }
                        // These fixed values tie the action to the requested asset and its type
                        // and mark it as a not-started, pending asset-allocation request.
                        assetValues.Add(VNAction.DtsFields.Asset_Request_ID, iAssetID);
                        assetValues.Add(VNAction.DtsFields.RequestedAssetType, iAssetType);
                        assetValues.Add(VNAction.DtsFields.UsageType, (long)VNAction.ActionUsageType.Asset_Request);
                        assetValues.Add(VNAction.DtsFields.ActionType, (long)VNAction.ActionTypeType.Asset_Allocation);
                        assetValues.Add(VNAction.DtsFields.EventType, (long)VNAction.ActionEventType.PetitionPending);
                        assetValues.Add(VNAction.DtsFields.ActionStarted, (long)VNAction.ActionStartedType.NOT_STARTED);
                        MqEventLog.LogInformation("Create Request Action with: " + assetValues.ToStringIDs(false));
                        // Create returns the new record's ID, which becomes the return value.
                        iActionID = _session.Projects.Get(VNProject.ProjTemplate.Actions).Records.Create(assetValues);
                    }

                    // Closing here means the next call opens a fresh session through Initialize.
                    Terminate();
                }
                else
                {
                    MqEventLog.LogWarning("VNAssetMgr.GenerateRequestAction - session is null. Call with Initialize first");
                }
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
            }
            return iActionID;
        }

        /// <summary>
        /// Reads the asset type record, adds owner, voters per level, priority, work team, status
        /// and minimum voters to fieldVals, and returns the type's name through assetTypeName for
        /// the action summary.
        /// </summary>
        private void SetMappedAssetTypeRequestActionVals(int iAssetType, FieldValueCollection fieldVals, int iRequestedForID,
                                                        assetRequestType iRequestType, int iRequestedAsset, ref string assetTypeName)
        {
            try
            {

                int iStatus = 0;
                int iApprovalStatus, iMinApprovalsReqd;
                iApprovalStatus = StatusAwaitingApproval;
                bool bAnyApprovers = false;

                var assetTypeRec = new DtsRecord(_session, _session.Projects.Get(VNProject.ProjTemplate.CenAsset), iAssetType);
                var assetTypeVals = assetTypeRec.GetFieldValues(new int[] {
                                                             Asset.DtsFields.Asset_Request_Owner.ID,
                                                             Asset.DtsFields.Asset_Request_Level_1_Approvers.ID,
                                                             Asset.DtsFields.No_Approval_Needed_Level_1.ID,
                                                             Asset.DtsFields.Asset_Request_Level_2_Approvers.ID,
                                                             Asset.DtsFields.No_Approval_Needed_Level_2.ID,
                                                             Asset.DtsFields.Asset_Request_Level_3_Approvers.ID,
                                                             Asset.DtsFields.No_Approval_Needed_Level_3.ID,
                                                             Asset.DtsFields.Asset_Request_Priority.ID,
                                                             Asset.DtsFields.Asset_Request_WorkTeam.ID,
                                                             Asset.DtsFields.Name.ID,
                                                             Asset.DtsFields.Approval_Needed_For.ID,
                                                             Asset.DtsFields.Minimum_Approvers_Required.ID,
                                                             Asset.DtsFields.Allocation_Rule.ID
                                                             });

                int iAssetOwnerID = assetTypeVals.GetValueL(Asset.DtsFields.Asset_Request_Owner);
                if (iAssetOwnerID > 0)
                {
                    fieldVals.Add(VNAction.DtsFields.Owner, iAssetOwnerID);
                }

                // SetApproverVals runs before the !bAnyApprovers test, so voters are added for
                // every level that has them while only the first such level sets the status.
                // Example: level 1 empty or exempt and levels 2 and 3 with approvers gives voters
                // in both fields and status 15.
                if (SetApproverVals(fieldVals, assetTypeVals, iRequestedForID, iRequestedAsset, 1) &&
                    !bAnyApprovers)
                {
                    iApprovalStatus = StatusAwaitingApproval;
                    bAnyApprovers = true;
                }

                if (SetApproverVals(fieldVals, assetTypeVals, iRequestedForID, iRequestedAsset, 2) &&
                    !bAnyApprovers)
                {
                    iApprovalStatus = StatusAwaitingLevel2Approval;
                    bAnyApprovers = true;
                }

                if (SetApproverVals(fieldVals, assetTypeVals, iRequestedForID, iRequestedAsset, 3) &&
                    !bAnyApprovers)
                {
                    iApprovalStatus = StatusAwaitingLevel3Approval;
                    bAnyApprovers = true;
                }

                int iAssetRqstPriority = assetTypeVals.GetValueL(Asset.DtsFields.Asset_Request_Priority);
                if (iAssetRqstPriority > 0)
                {
                    fieldVals.Add(VNAction.DtsFields.Priority, iAssetRqstPriority);
                }

                int iAssetRqstWT = assetTypeVals.GetValueL(Asset.DtsFields.Asset_Request_WorkTeam);
                if (iAssetRqstWT > 0)
                {
                    fieldVals.Add(VNAction.DtsFields.Assigned_Work_Team, iAssetRqstWT);
                }

                assetTypeName = assetTypeVals.GetValueS(Asset.DtsFields.Name);

                // no approvers so the request is approved.
                if (!bAnyApprovers)
                {
                    iApprovalStatus = StatusApproved;
                }

                // An approval-needed setting of 0 or an allocation rule of None leaves iStatus at
                // 0, so the approval status is used.
                var iApprovalNeeded = assetTypeVals.GetValueL(Asset.DtsFields.Approval_Needed_For);
                if (iApprovalNeeded > 0)
                {
                    var allocRule = (AssetType.RequestAllocationRuleType)assetTypeVals.GetValueL(Asset.DtsFields.Allocation_Rule);
                    if (allocRule != AssetType.RequestAllocationRuleType.None)
                    {
                        // assets can be automatically allocated depending on the allocation rule and current status.
                        iStatus = GetRequestActionStatus(iRequestType, (AssetType.ApprovalNeededFor)iApprovalNeeded, allocRule, iApprovalStatus, bAnyApprovers);
                    }
                }
                // Example: a plain request whose type needs approval only for roles, with level 1
                // approvers and rule Create_without_Ownership, gets 21 from GetRequestActionStatus
                // and skips approval; a result of 0 falls back to the approval status.
                if (iStatus <= 0)
                {
                    iStatus = iApprovalStatus;
                }

                fieldVals.Add(VNAction.DtsFields.Status, iStatus);

                // Minimum voters is written even when the type leaves it at 0.
                iMinApprovalsReqd = assetTypeVals.GetValueL(Asset.DtsFields.Minimum_Approvers_Required);
                fieldVals.Add(VNAction.DtsFields.Minimum_Voters, iMinApprovalsReqd);

            }
            catch (Exception tEx)
            {
                // Exceptions, including those rethrown by SetApproverVals, end the method here, so
                // fields after the failure point are not added and GenerateRequestAction carries
                // on with what was added so far.
                MqEventLog.LogError(tEx);
            }
        }

        /// <summary>
        /// Returns true if voters were added for this level. A level outside 1 to 3 leaves the
        /// fields null, and the lookup error is logged and reaches the caller, so the request is
        /// not taken as needing no approval.
        /// </summary>
        private bool SetApproverVals(FieldValueCollection fieldVals, FieldValueCollection assetTypeFldVals, int iRequestedForID, int iRequestedAsset, int approvalLevel)
        {
            bool bAnyApprovers = false;
            try
            {
                CyneZo.DeclaredDtsField approversFld = null;
                CyneZo.DeclaredDtsField neededFld = null;
                CyneZo.DeclaredDtsField actionVotersFld = null;

                // The level picks which approver list, exemption group list and action voters
                // field are used.
                switch (approvalLevel)
                {
                    case 1:
                        approversFld = Asset.DtsFields.Asset_Request_Level_1_Approvers;
                        neededFld = Asset.DtsFields.No_Approval_Needed_Level_1;
                        actionVotersFld = VNAction.DtsFields.Voters_ID1;
                        break;
                    case 2:
                        approversFld = Asset.DtsFields.Asset_Request_Level_2_Approvers;
                        neededFld = Asset.DtsFields.No_Approval_Needed_Level_2;
                        actionVotersFld = VNAction.DtsFields.Voters_ID2;
                        break;
                    case 3:
                        approversFld = Asset.DtsFields.Asset_Request_Level_3_Approvers;
                        neededFld = Asset.DtsFields.No_Approval_Needed_Level_3;
                        actionVotersFld = VNAction.DtsFields.Voters_ID3;
                        break;
                }

                string approvers;
                // An empty approver list means the level has no voters and false is returned.
                approvers = assetTypeFldVals.GetValueS(approversFld);
                if (!string.IsNullOrEmpty(approvers))
                {
                    string noApprovalNeeded = assetTypeFldVals.GetValueS(neededFld);
                    // The requested-for person is exempt from this level when they belong to any
                    // group named in the level's no-approval list.
                    if (!ApprovalNotRequired(iRequestedForID, noApprovalNeeded))
                    {
                        // Approver entries are parsed and their macros resolved against the
                        // requested asset record before the resolved value is stored in the
                        // level's voters field.
                        var groups = new MultiChoiceValues(approvers);
                        var record = new DtsRecord(_session, _session.OpenProject(VNProject.ProjTemplate.CenAsset), iRequestedAsset);
                        groups.ResolveMacros(record, true);

                        fieldVals.Add(actionVotersFld, groups.GetValue());
                        bAnyApprovers = true;
                    }
                }
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                throw;
            }
            return bAnyApprovers;
        }

        /// <summary>
        /// Returns the default approval status when approvers exist and the type's approval-needed
        /// setting covers this request type (Requests_and_Roles covers both), otherwise the status
        /// mapped from the allocation rule; any other rule gives 0 and the caller falls back to the
        /// approval status.
        /// </summary>
        private int GetRequestActionStatus(assetRequestType iRequestType, AssetType.ApprovalNeededFor iApprovalNeeded,
                                    AssetType.RequestAllocationRuleType requestAllocationRule, int iDefaultApprovalStatus, bool bHasApprovers)
        {
            try
            {
                int status = 0;
                if (bHasApprovers)
                {
                    if (iRequestType == assetRequestType.role && (
                        iApprovalNeeded == AssetType.ApprovalNeededFor.Roles || iApprovalNeeded == AssetType.ApprovalNeededFor.Requests_and_Roles))
                    {
                        status = iDefaultApprovalStatus;
                    }

                    if (iRequestType == assetRequestType.request && (
                        iApprovalNeeded == AssetType.ApprovalNeededFor.Requests || iApprovalNeeded == AssetType.ApprovalNeededFor.Requests_and_Roles))
                    {
                        status = iDefaultApprovalStatus;
                    }
                }

                // Reached when there are no approvers or approval isn't needed for this request
                // type, so the allocation rule alone decides.
                if (status == 0)
                {
                    switch (requestAllocationRule)
                    {
                        case AssetType.RequestAllocationRuleType.Assign_to_Requestor:
                            status = StatusApproved;
                            break;
                        case AssetType.RequestAllocationRuleType.Create_without_Ownership:
                            status = StatusApprovedCreateWithNoOwnership;
                            break;
                        case AssetType.RequestAllocationRuleType.Create_with_Requestor_as_Owner:
                            status = StatusApprovedCreateWithOwnerAssigned;
                            break;
                    }
                }

                return status;
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                return 0;
            }
        }

        /// <summary>
        /// Adds the submitter and requested-for person from the requested asset record; each is
        /// added only when its ID is positive.
        /// </summary>
        private void SetMappedAssetRequestActionVals(int iAssetID, FieldValueCollection fieldVals, ref int iRequestedFor)
        {
            // Reset before the try, so the caller sees 0 when the record can't be read or has no
            // allocated person.
            iRequestedFor = 0;
            try
            {
                var dtsRecord = new DtsRecord(_session, _session.Projects.Get(VNProject.ProjTemplate.CenAsset), iAssetID);

                var vals = dtsRecord.GetFieldValues(new int[] {
                                                                Asset.DtsFields.Submitter.ID, Asset.DtsFields.Allocated_To_Person.ID}
                );

                int iRequestor = vals.GetValueL(Asset.DtsFields.Submitter);
                if (iRequestor > 0)
                {
                    fieldVals.Add(VNAction.DtsFields.Submitter, iRequestor);
                }

                int iAllocatedTo = vals.GetValueL(Asset.DtsFields.Allocated_To_Person);
                if (iAllocatedTo > 0)
                {
                    iRequestedFor = iAllocatedTo;
                    // The same person is written as both the requested owner and the employee of
                    // the action.
                    fieldVals.Add(VNAction.DtsFields.RequestedAssetOwner, iAllocatedTo);
                    fieldVals.Add(VNAction.DtsFields.EmployeeID, iAllocatedTo);
                }

            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
            }
        }

        /// <summary>
        /// True for a C# null or a database DBNull, false for any other value, including an empty
        /// string.
        /// </summary>
        private static bool IsNullValue(object rowVal)
        {
            try
            {
                bool bNull = false;
                if (rowVal == null)
                {
                    bNull = true;
                }
                else if (rowVal is DBNull)
                {
                    bNull = true;
                }
                return bNull;
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                return false;
            }
        }

        private object GetValueOfField(CMqProject objProject, int iRecID, string sFieldName)
        {
            try
            {
                // Goes through the project's record manager interface; any failure is logged and
                // an empty string is returned in place of a value.
                return ((IMqERecordsMgr)objProject.Record).GetValueOfField(iRecID, sFieldName);
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                return "";
            }
        }

        private bool ApprovalNotRequired(int iEmployeeID, string sGroups)
        {
            // approval is not required if the employee is in any of the groups
            try
            {
                bool bRet = false;
                // An employee ID of 0 or less, or an empty group list, leaves approval required.
                if ((iEmployeeID > 0) && (sGroups != ""))
                {
                    MqCenInt.IMqGroupMgr grpMgr = new MqCenX20.CMqGroupMgr();
                    grpMgr.Initialize(_session.DataStore(VNDataStore.DataStoreType.cenUsers).MQDataStore);
                    object[] groups = grpMgr.GetGroups(false, iEmployeeID);
                    // Each ';'-separated entry is compared with the returned groups through object
                    // Equals, so a match must be exact and case-sensitive; the first hit ends the
                    // loop.
                    foreach (string g in sGroups.Split(';'))
                    {
                        if (groups.Contains(g))
                        {
                            bRet = true; break;
                        }
                    }
                }
                return bRet;
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                return false;
            }
        }

        /// <summary>
        /// Returns true unless an exception stops the loop; actions that produce no allocated asset
        /// don't change the result.
        /// </summary>
        public bool HandlePendingRequests(MqCensusSessionCore cenSess)
        {
            try
            {
                bool bRetVal = true;
                var censusProj = cenSess.Projects.Get(VNProject.ProjTemplate.CenAsset);
                var actionsProj = cenSess.Projects.Get(VNProject.ProjTemplate.Actions);
                var actions = new RequestActions(censusProj, actionsProj).GetPendingFulfillment();
                var assetCreator = new AssetCreator(censusProj);
                // The Status > 0 filter uses the status as loaded; the checks below read it after
                // ChangeStatusIfWaiting has run.
                foreach (var actRec in actions.Where(act => act.Status > 0))
                {
                    // handle stuck actions
                    actRec.ChangeStatusIfWaiting(censusProj);
                    MqEventLog.LogInformation("VNAssetMgr.HandlePendingRequests Fulfilling Pending Requests for Allocation of Assets. Allocating: AssetType=" + actRec.RequestedAssetTypeID + "; Provisioning Status of Action=" + actRec.Status + " for action #" + actRec.ID);
                    if (actRec.RequestedAssetTypeID > 0)
                    {
                        // Only the two create statuses are handled here; status 20 actions are
                        // logged but not allocated by this loop.
                        if (actRec.Status == StatusApprovedCreateWithNoOwnership ||
                            actRec.Status == StatusApprovedCreateWithOwnerAssigned)
                        {
                            var allocator = new AssetAllocator(censusProj);
                            var requestedAsset = new Asset(censusProj, actRec.AssetRequestID);
                            int allocatedAssetID = allocator.ProcessRequestedAsset(requestedAsset);
                            MqEventLog.LogInformation("allocatedAssetID=" + allocatedAssetID);
                            // A result of 0 or less means no asset was produced and the action's
                            // fulfillment is left unchanged.
                            if (allocatedAssetID > 0)
                            {
                                // Records one of one fulfilled, since each such action allocates a
                                // single asset here.
                                actRec.UpdateFulfillment(1, 1, allocatedAssetID);
                            }
                        }
                    }
                }
                return bRetVal;
            }
            catch (Exception tEx)
            {
                MqEventLog.LogError(tEx);
                return false;
            }
        }

    }
}
