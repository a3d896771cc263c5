// The HR/IT action executor (004 MqHRITActionExec) called as the product's application and its
// service call it, on the sample installation. For Mono's csharp shell, from the checkout:
//   bash scripts/db.sh setup && bash scripts/ldap.sh setup
//   dotnet build MqHRITActionExec/MqHRITActionExec.csproj -c Release -nologo -v q
//   MONO_PATH=MqHRITActionExec/bin/Release csharp -r:CyneZo.dll -r:MqCenCore.dll -r:MqDBTools404.dll -r:MqHRITActionExec.dll examples/actions.cs
using MqCenCore;
using MqHRITActionExec;

var session = new MqCensusSessionCore();
session.OpenSession("admin", "admin", new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile()).CenSessionFile);
var actions = session.Projects.Get(VNProject.ProjTemplate.Actions);

// The application queues frank's deprovisioning actions, then the service runs a cycle.
var executor = new MqHRITActionExec.MqHRITActionExec();
executor.AddActionsToBeExecuted(actions.DataStore(CyneZo.VNDataStore.DataStoreType.cenAssetsDat).MQDataStore,
    actions.DataStore(CyneZo.VNDataStore.DataStoreType.cenDat).MQDataStore, 4, actionEventType.deprovisioning, session.CenSessionApp);
executor.ExecuteActions(session);
var queue = new MqActionCol();
queue.Load("", actions.DataStore(CyneZo.VNDataStore.DataStoreType.cenDat), null);
foreach (var action in queue) Console.WriteLine("Action " + action.ID + " (" + action.ActionType + "): " + action.ExecStatus);

// The asset requests: an approval request for a tablet (request 7), and the bulk asset's figures.
Console.WriteLine("New request action: " + new VNAssetMgr().GenerateRequestAction(102, 7, null, null, assetRequestType.request));
new VNAssetAllocation().SetAllocatedTotals(8, null);
var bulk = session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(8);
Console.WriteLine("Cable packs in stock: " + bulk.GetFieldValueS(Asset.DtsFields.Current_Quantity) + ", to order: " + bulk.GetFieldValueS(Asset.DtsFields.Amount_to_Order));
session.CloseSession();
