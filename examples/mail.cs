// Reads the new mail of the sample installation's mail integration 62 (the help desk's mailbox) as
// the product's mail processing does, from the Outlook stand-in's folder (CENSUS_MAIL_FOLDER), and
// prints each mail. For Mono's csharp shell, from the checkout:
//   dotnet build Census.sln -c Release -nologo -v q
//   bash scripts/db.sh setup
//   CENSUS_MAIL_FOLDER=db/mail MONO_PATH=tests/bin/Release csharp -r:CyneZo.dll -r:MqCenCore.dll -r:DorroTor.dll \
//     -r:Microsoft.Office.Interop.Outlook.dll examples/mail.cs
using DorroTor;
using MqCenCore;

var session = new MqCensusSessionCore();
session.OpenSession("admin", "admin", new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile()).CenSessionFile);
var integration = new MqMailIntegration(session.Projects.Get(VNProject.ProjTemplate.BRAVOVIOMessages), 62);
var mails = new MAPIClient(integration, new MailIntegrationParameters()).ProcessIncomingEmails();
foreach (MqEMail mail in mails)
{
    Console.WriteLine(mail.MessageDate + " " + mail.From + " to " + mail.Recipients + ": " + mail.Subject);
    Console.WriteLine("  " + mail.BodyText + (mail.Attachments.Length > 0 ? "\n  attachments: " + mail.Attachments : ""));
}
session.CloseSession();
