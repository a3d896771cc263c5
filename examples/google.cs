// The Google imports (006 RecordImporter) run as the web app runs them for the sample
// installation's Google Workspace integration (rule 52), against the Google stand-in. For
// Mono's csharp shell, from the checkout:
//   dotnet build Census.sln -c Release -nologo -v q
//   bash scripts/db.sh setup && bash scripts/google.sh setup
//   CENSUS_GOOGLE_URL=http://127.0.0.1:8092/ MONO_PATH=tests/bin/Release csharp -r:CyneZo.dll -r:MqCenCore.dll \
//     -r:RecordImporter.dll -r:Google.Apis.dll -r:Google.Apis.Core.dll -r:Google.Apis.Auth.dll \
//     -r:Google.Apis.Admin.Directory.directory_v1.dll examples/google.cs
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Services;
using MqCenCore;
using RecordImporter;

var session = new MqCensusSessionCore();
session.OpenSession("admin", "admin", new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile()).CenSessionFile);
var rule = ImportRuleCollection.Get(52, session);

// The integration's stored refresh token, exchanged at the stand-in's token endpoint.
string google = System.Environment.GetEnvironmentVariable("CENSUS_GOOGLE_URL");
var flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(google + "auth", google + "token")
    { ClientSecrets = new ClientSecrets { ClientId = rule.ClientID, ClientSecret = rule.SecretKey } });
var directory = new DirectoryService(new BaseClientService.Initializer
    { HttpClientInitializer = new UserCredential(flow, "admin", new TokenResponse { RefreshToken = "sample-google-refresh-token" }) });

var connector = new GoogleConnector(rule, directory);
connector.LoadOrganization();
Console.WriteLine("Tenant " + rule.TenantID + " is the organization " + rule.Organization.Name);
new GoogleUserImporter(directory, session, rule).Sync(new ImportProcessParameters());
Console.WriteLine("Users added: " + rule.TotalAdded);
new GoogleAssetImporter(directory, session, rule).Import(new ImportProcessParameters());
rule.FinalizeImport(2);
Console.WriteLine("Chromebooks added: " + rule.TotalAdded);
Console.WriteLine("Children of /Schools: " + string.Join(", ", connector.GetAllOUChildren("/Schools")));
// The health check queues a notice in tblMailQueue (Actions) when a sync looks stalled.
GoogleConnector.CheckAssetSyncIsHealthy(session);
session.CloseSession();
