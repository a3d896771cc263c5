// The Entra ID / Intune imports (006 RecordImporter) run as the service runs them for the sample
// installation's Azure rules (54, 55), against the Microsoft stand-in. For Mono's csharp shell,
// from the checkout:
//   dotnet build Census.sln -c Release -nologo -v q
//   bash scripts/db.sh setup && bash scripts/microsoft.sh setup
//   XDG_CONFIG_HOME=.run/mono-config AZURE_AUTHORITY_HOST=https://localhost:8093/ CENSUS_GRAPH_URL=https://localhost:8093/v1.0 \
//     MONO_PATH=tests/bin/Release csharp -r:CyneZo.dll -r:MqCenCore.dll -r:RecordImporter.dll -r:Microsoft.Graph.dll examples/azure.cs
using MqCenCore;
using RecordImporter;

var session = new MqCensusSessionCore();
session.OpenSession("admin", "admin", new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile()).CenSessionFile);
// Rule 55's app may not read Intune: the run logs it, goes on, and reports that not all went well.
Console.WriteLine("Every rule synced: " + new AzureImporter(session).SyncAll());
foreach (int id in new[] { 54, 55 })
{
    var rule = ImportRuleCollection.Get(id, session);
    Console.WriteLine(rule.Name + ": users added " + rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Total_Added)
        + ", devices processed " + rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Total_Processed2));
}
session.CloseSession();
