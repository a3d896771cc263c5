// The JAMF Pro, OneRoster and PowerSchool imports (006 RecordImporter) run as the service runs
// them for the sample installation's rules 56-58, against their stand-in. For Mono's csharp shell,
// from the checkout:
//   dotnet build Census.sln -c Release -nologo -v q
//   bash scripts/db.sh setup && bash scripts/sources.sh setup
//   MONO_PATH=tests/bin/Release csharp -r:CyneZo.dll -r:MqCenCore.dll -r:RecordImporter.dll examples/sources.cs
using MqCenCore;
using RecordImporter;

var session = new MqCensusSessionCore();
session.OpenSession("admin", "admin", new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile()).CenSessionFile);
var jamf = new JAMFImporter(session);
if (jamf.IsEnabled) jamf.SyncAll();
new OneRosterConnector().ImportUsers(session);
new PowerSchoolConnector().ImportUsers(session);
foreach (int id in new[] { 56, 57, 58 })
{
    var rule = ImportRuleCollection.Get(id, session);
    Console.WriteLine(rule.Name + ": processed " + rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Total_Processed)
        + ", added " + rule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Total_Added));
}
session.CloseSession();
