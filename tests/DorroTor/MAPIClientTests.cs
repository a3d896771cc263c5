/*
 * Runs the mail client on a fresh copy of the sample INBOX in a temp folder that
 * CENSUS_MAIL_FOLDER points to, with an admin session and the CensusMessages store opened for each
 * test. The constructor copies the mail files and empties tblMailIntegrationUIDLs. Dispose empties
 * the table again, clears the variable, deletes the copy and closes the session, so every test
 * starts with no mail recorded as processed. The tests check which messages ProcessIncomingEmails
 * returns, the fields read from them, and the paths GetEmailAttachmentPath chooses.
 */
using CyneZo;
using DorroTor;
using MqCenCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Census.Tests.DorroTorTests
{
    /// <summary>
    /// The mail client (002) on the sample installation's mail integration 62, reading a copy of the
    /// sample mailbox (db/mail) through the Outlook stand-in.
    /// </summary>
    public class MAPIClientTests : IDisposable
    {
        /// <summary>
        /// Three levels up from the test assembly's folder is the root that holds db/mail and
        /// .run/files.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(MAPIClientTests).Assembly.Location), "../../.."));
        /// <summary>
        /// The Guid makes the folder unique to this test instance, so tests never share a mailbox
        /// copy.
        /// </summary>
        private readonly string _mail = Path.Combine(Path.GetTempPath(), "census-mail-" + Guid.NewGuid().ToString("N"));
        private readonly string _inbox;
        private readonly MqCensusSessionCore _session = MqCenCoreTests.SessionTests.LogOn("admin", "admin");
        private readonly VNDataStore _messages = CyneZoTests.TestDb.Open("CensusMessages", VNDataStore.DataStoreType.cenDat);

        public MAPIClientTests()
        {
            // The mailbox is laid out as <mail folder>/<address>/INBOX, which is where the client
            // looks for the integration's address.
            _inbox = Path.Combine(_mail, "helpdesk@census.example", "INBOX");
            Directory.CreateDirectory(_inbox);
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "db/mail/helpdesk@census.example/INBOX")))
            {
                File.Copy(file, Path.Combine(_inbox, Path.GetFileName(file)));
            }
            Environment.SetEnvironmentVariable("CENSUS_MAIL_FOLDER", _mail);
            // Clearing the UID table keeps mail recorded as processed by earlier runs from being
            // skipped.
            _messages.ExecuteNonQuery("DELETE FROM [tblMailIntegrationUIDLs]");
        }

        public void Dispose()
        {
            _messages.ExecuteNonQuery("DELETE FROM [tblMailIntegrationUIDLs]");
            Environment.SetEnvironmentVariable("CENSUS_MAIL_FOLDER", null);
            Directory.Delete(_mail, true);
            _session.CloseSession();
        }

        private MqMailIntegration Integration()
        {
            // Each call builds a new integration object, so a test that changes
            // LastProcessedEmailUID or EMailAddress changes only its own copy.
            return new MqMailIntegration(_session.Projects.Get(VNProject.ProjTemplate.BRAVOVIOMessages), 62);
        }

        private static string Subjects(List<MqEMail> mails)
        {
            // Joins the subjects in the returned order with "|", for example "A|B", so order and
            // content are checked with one string.
            return string.Join("|", mails.Select(m => m.Subject));
        }

        [Fact]
        public void TheNewMailOfTheMailboxIsReadWithItsAttachmentsSavedInTheProjectsFiles()
        {
            List<MqEMail> mails = new MAPIClient(Integration(), new MailIntegrationParameters()).ProcessIncomingEmails();

            Assert.Equal("Printer on floor 2 is jammed|New laptop request", Subjects(mails));
            MqEMail printer = mails[0];
            Assert.Equal("INBOX/1-printer.eml|ann@census.example|helpdesk@census.example;bob@census.example|Bob Jones|", string.Join("|", printer.UID, printer.From, printer.Recipients, printer.CC, printer.BCC));
            Assert.Equal("The printer on floor 2 shows error E3; its log is attached.", printer.BodyText.Trim());
            Assert.False(printer.HTMLBody);
            Assert.Equal(new DateTime(2026, 12, 7, 9, 15, 0, DateTimeKind.Utc), printer.EmailUTCDate);
            // MessageDate is the local-time form of EmailUTCDate.
            Assert.Equal(new DateTime(2026, 12, 7, 9, 15, 0, DateTimeKind.Utc).ToLocalTime(), printer.MessageDate);
            // Each attachment path in Attachments is followed by ";". With one attachment,
            // trimming the last ";" leaves the bare path, and the next line checks there was
            // exactly one separator.
            string attachment = printer.Attachments.TrimEnd(';');
            Assert.Equal(attachment + ";", printer.Attachments);
            // Attachments are saved in a subfolder of .run/files/Messages for each message, which
            // is why GetDirectoryName is applied twice.
            Assert.Equal(Path.Combine(Root, ".run/files/Messages"), Path.GetDirectoryName(Path.GetDirectoryName(attachment)));
            Assert.Equal("printer-log.txt", Path.GetFileName(attachment));
            Assert.Equal("E3 paper jam, tray 2\n", File.ReadAllText(attachment));
            // HTML mail comes with its HTML body, and no attachments.
            Assert.True(mails[1].HTMLBody);
            Assert.Equal("<p>Please order a <b>laptop</b> for the new starter.</p>", mails[1].BodyText.Trim());
            Assert.Equal("", mails[1].Attachments);
        }

        [Fact]
        public void MailAlreadyProcessedNotNewerThanTheLastProcessedOneOrOlderThanTheFirstMarkIsNotReturned()
        {
            MqMailIntegration integration = Integration();
            var client = new MAPIClient(integration, new MailIntegrationParameters());
            // Nothing processed yet: mail modified before 10 January 2022 is left out.
            File.SetLastWriteTime(Path.Combine(_inbox, "2-laptop.eml"), new DateTime(2021, 12, 31));
            Assert.Equal("Printer on floor 2 is jammed", Subjects(client.ProcessIncomingEmails()));

            // Mail whose UID is in the table is not read again.
            File.SetLastWriteTime(Path.Combine(_inbox, "2-laptop.eml"), DateTime.Now);
            // A UID written into the table is enough to make the client skip that file.
            _messages.ExecuteNonQuery("INSERT INTO [tblMailIntegrationUIDLs] ([UID]) VALUES ('INBOX/1-printer.eml')");
            Assert.Equal("New laptop request", Subjects(client.ProcessIncomingEmails()));

            // After the last processed mail, only mail modified in a later minute comes.
            _messages.ExecuteNonQuery("DELETE FROM [tblMailIntegrationUIDLs]");
            // The printer mail is set to 10 minutes ago and the copy to 30 minutes ago. With the
            // printer mail as the last processed one, only the laptop mail, modified now, is
            // returned.
            File.SetLastWriteTime(Path.Combine(_inbox, "1-printer.eml"), DateTime.Now.AddMinutes(-10));
            File.Copy(Path.Combine(_inbox, "1-printer.eml"), Path.Combine(_inbox, "0-older.eml"));
            File.SetLastWriteTime(Path.Combine(_inbox, "0-older.eml"), DateTime.Now.AddMinutes(-30));
            integration.LastProcessedEmailUID = "INBOX/1-printer.eml";
            Assert.Equal("New laptop request", Subjects(client.ProcessIncomingEmails()));

            // A last processed mail that is gone: no mail.
            integration.LastProcessedEmailUID = "INBOX/9-gone.eml";
            // An unknown last UID gives an empty list, whereas the missing mailbox in the next
            // test gives null.
            Assert.Empty(client.ProcessIncomingEmails());
        }

        [Fact]
        public void AMailboxThatDoesNotExistAnswersNullAndTheDiagnosticOpensTheTestUsersInbox()
        {
            MqMailIntegration integration = Integration();
            var client = new MAPIClient(integration, new MailIntegrationParameters());
            integration.EMailAddress = "nobody@census.example";
            // For a mailbox folder that does not exist, both the normal read and the diagnostic
            // return null.
            Assert.Null(client.ProcessIncomingEmails());
            Assert.Null(client.TestGetMails());

            Directory.CreateDirectory(Path.Combine(_mail, "testuser@mail.example", "INBOX"));
            // Once that folder exists, the diagnostic opens its INBOX and also changes the
            // integration's EMailAddress to that address, as the next line checks.
            Microsoft.Office.Interop.Outlook.MAPIFolder inbox = client.TestGetMails();
            Assert.Equal("INBOX|\\\\testuser@mail.example\\INBOX|testuser@mail.example", inbox.Name + "|" + inbox.FolderPath + "|" + integration.EMailAddress);
        }

        [Fact]
        public void AttachmentNamesAreKeptInTheirFolderMadeValidAndLongOnesShortenedEachOnce()
        {
            var client = new MAPIClient(Integration(), new MailIntegrationParameters());
            string files = Path.Combine(Root, ".run/files/Messages");

            // The directory part "sub/" is dropped and "*" becomes "_", so the file still lands
            // two levels below the Messages folder.
            string path = client.GetEmailAttachmentPath("sub/report*1.txt", "INBOX/1.eml");
            Assert.Equal(files, Path.GetDirectoryName(Path.GetDirectoryName(path)));
            Assert.Equal("report_1.txt", Path.GetFileName(path));

            // A name that would leave its folder is refused.
            Assert.Equal("", client.GetEmailAttachmentPath("..", "INBOX/1.eml"));

            // A name past the path limit is cut to what its folder leaves, keeping the extension;
            // the next one cut to the same name gets a number.
            string longName = new string('a', 300) + ".pdf";
            string first = client.GetEmailAttachmentPath(longName, "INBOX/1.eml");
            string second = client.GetEmailAttachmentPath(longName, "INBOX/1.eml");
            Assert.Equal(files, Path.GetDirectoryName(Path.GetDirectoryName(first)));
            // The file name fills whatever is left of 260 after the folder path, so a
            // 120-character folder leaves a 140-character name.
            Assert.Equal(260 - Path.GetDirectoryName(first).Length, Path.GetFileName(first).Length);
            Assert.EndsWith(".pdf", first);
            // The second file cut to the same name gets "1" added after the whole name, extension
            // included.
            Assert.Equal(Path.GetFileName(first) + "1", Path.GetFileName(second));
        }
    }
}
