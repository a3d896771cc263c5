/*
 * Reads new mail from an Outlook mailbox through MAPI interop and turns each message into an
 * MqEMail, saving its attachments to disk. ProcessIncomingEmails (or GetMails and then GetList)
 * opens the folder, narrows it to items changed after a cutoff, drops those whose entry IDs are
 * already in the mail-integration UID table, then converts what is left. GetMails or TestGetMails
 * must run first, because they set the shared namespace that ReadMailBox later uses to look up the
 * last processed item. Each attachment gets its own GUID-named folder under the project's data
 * files location.
 */
namespace DorroTor
{
    using Microsoft.Office.Interop.Outlook;
    using MqCenCore;
    using MqRulesNET;
    using MqUtilsNET;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Globalization;
    using Exception = System.Exception;

    public partial class MAPIClient
    {
        /// <summary>
        /// Supplies the mailbox address, folder name, last processed entry ID and timestamp that
        /// drive which mails are read.
        /// </summary>
        private MqMailIntegration _mailIntegration;
        private MailIntegrationParameters _param;
        /// <summary>
        /// Set by GetMails or TestGetMails and read by ReadMailBox; it stays null until one of them
        /// has run.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.NameSpace _outlookNamespace;
        /// <summary>
        /// Upper bound, in milliseconds, on how long the connect loops wait for the namespace to
        /// come online.
        /// </summary>
        public readonly int WAIT;
        /// <summary>
        /// Truncated attachment names already handed out by FixLongNames; it lives as long as this
        /// client, so names stay reserved across mails.
        /// </summary>
        private ArrayList ReservedNamesRegularAttachments;

        public MAPIClient(MqMailIntegration mailIntegration, MailIntegrationParameters parameters)
        {
            // With the loops adding 1000 ms per pass, 5000 allows at most five one-second sleeps
            // before the folder is opened anyway.
            WAIT = 5000;
            ReservedNamesRegularAttachments = new ArrayList();
            _mailIntegration = mailIntegration;
            _project = mailIntegration.Project;
            _param = parameters;
        }

        /// <summary>
        /// Returns an empty list when the folder is null or any step throws, because the catch only
        /// logs the error.
        /// </summary>
        public List<MqEMail> GetList(MAPIFolder _olParentFolder)
        {
            MqUtilsNET.MqEventLog.LogInformation("Starting MAPI.GetList");
            var _emailsFound = new List<MqEMail>();
            if (_olParentFolder != null)
            {
                string dateFilter;
                var messageID = dateFilter = "";
                if (!string.IsNullOrEmpty(_mailIntegration.LastProcessedEmailUID))
                {
                    messageID = _mailIntegration.LastProcessedEmailUID;
                    MqUtilsNET.MqEventLog.LogInformation("Starting MAPI.lastproccessed:" + messageID);
                }

                // The log records the timestamp, but ReadMailBox builds its own filter in both of
                // its branches, so this text does not reach the Restrict call.
                if (!string.IsNullOrEmpty(_mailIntegration.TimeStamp.ToString()))
                {
                    dateFilter = _mailIntegration.TimeStamp.ToString();
                    MqUtilsNET.MqEventLog.LogInformation("Starting MAPI.date" + dateFilter);
                }

                try
                {
                    MqUtilsNET.MqEventLog.LogInformation("Starting MAPI.ReadMailbox");
                    var mails = ReadMailBox(_olParentFolder, dateFilter, messageID);
                    MqUtilsNET.MqEventLog.LogInformation("Starting MAPI.RemoveDuplicate with " + mails.Count);
                    // RemoveDuplicates rethrows its errors; the catch below logs them, and the
                    // list stays empty.
                    mails = RemoveDuplicates(mails);
                    MqUtilsNET.MqEventLog.LogInformation("Starting MAPI.ProcessMails" + mails.Count);
                    _emailsFound = ProcessMails(mails);
                }
                catch (Exception ex)
                {
                    MqUtilsNET.MqEventLog.LogError(ex);
                }
            }

            return _emailsFound;
        }

        /// <summary>
        /// Returns null if Outlook cannot be reached or the folder lookup fails; callers check for
        /// null before reading.
        /// </summary>
        public MAPIFolder GetMails()
        {
            MAPIFolder olParentFolder = null;
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Starting MAPI.GetMails");
                var oApp = new Microsoft.Office.Interop.Outlook.Application();
                _outlookNamespace = oApp.GetNamespace("MAPI");
                MqUtilsNET.MqEventLog.LogInformation("using:" + _mailIntegration.EMailAddress);
                string inboxFolder = "INBOX";
                // When the mailbox name differs from the address, it is used as the folder name
                // inside the account's store instead of the inbox.
                if (_mailIntegration.EMailAddress != _mailIntegration.Mailbox)
                {
                    inboxFolder = _mailIntegration.Mailbox;
                }

                int loop = 0;
                // The loop stops as soon as the namespace is online, or once loop reaches WAIT;
                // after that the folder lookup runs whether or not the connection came up.
                while (_outlookNamespace.Offline && loop < WAIT)
                {
                    System.Threading.Thread.Sleep(1000);
                    loop += 1000;
                    MqUtilsNET.MqEventLog.LogWarning("Connection took long" + loop);
                }
                olParentFolder = _outlookNamespace.Folders[_mailIntegration.EMailAddress].Folders[inboxFolder];
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return olParentFolder;
        }

        /// <summary>
        /// Logs on to a fixed profile rather than using the configured address, and sets
        /// LastProcessedEmailUID to "0" so that ReadMailBox takes its fixed-cutoff branch.
        /// </summary>
        public MAPIFolder TestGetMails()
        {
            MAPIFolder olParentFolder = null;
            try
            {
                MqUtilsNET.MqEventLog.LogInformation("Starting MAPI.Test.getMails");
                var oApp = new Microsoft.Office.Interop.Outlook.Application();
                _outlookNamespace = oApp.GetNamespace("MAPI");
                _mailIntegration.EMailAddress = "testuser@mail.example";
                _mailIntegration.LastProcessedEmailUID = "0";
                MqUtilsNET.MqEventLog.LogInformation("120");
                _outlookNamespace.Logon("testuser@mail.example", "<password>", false, System.Type.Missing);
                MqUtilsNET.MqEventLog.LogInformation("using:" + _mailIntegration.EMailAddress);
                int loop = 0;
                while (_outlookNamespace.Offline && loop < WAIT)
                {
                    System.Threading.Thread.Sleep(1000);
                    loop += 1000;
                    MqUtilsNET.MqEventLog.LogWarning("Connection took long" + loop);
                }
                var inboxFolder = "INBOX";
                olParentFolder = _outlookNamespace.Folders["testuser@mail.example"].Folders[inboxFolder];
                MqUtilsNET.MqEventLog.LogInformation("Connected to Folder :" + olParentFolder.Name);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return olParentFolder;
        }

        /// <summary>
        /// On an error partway through, the addresses gathered before it are still returned.
        /// </summary>
        private string Getrecipents(Recipients recipients)
        {
            var toRecipients = new MultiChoiceValues();
            try
            {
                foreach (Recipient r in recipients)
                {
                    toRecipients.Values.Add(r.Address);
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return toRecipients.GetValue();
        }

        /// <summary>
        /// Returns null if the lookup or restriction throws, since the catch only logs.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.Items ReadMailBox(MAPIFolder olParentFolder, string dateFilter, string messageID)
        {
            MqUtilsNET.MqEventLog.LogInformation(string.Concat("Reading mailbox [", olParentFolder.ShowItemCount, "]"));
            Microsoft.Office.Interop.Outlook.Items mails = null;
            try
            {
                MqUtilsNET.MqEventLog.LogInformation(string.Concat("Reading mailbox [", olParentFolder.FolderPath, "]"));
                // An empty ID or "0" means nothing has been processed yet, so a fixed cutoff time
                // is used; otherwise the cutoff is the stored item's LastModificationTime, looked
                // up in this folder's store.
                if (messageID == "" || messageID == "0")
                {
                    MqUtilsNET.MqEventLog.LogInformation("Date filter being applied:" + dateFilter);
                    // Restrict compares dates as text, so the value is formatted with
                    // RESTRICT_DATE_FORMAT under the invariant culture to stay independent of the
                    // machine locale.
                    dateFilter = "[LastModificationTime] > '" + new DateTime(2022, 1, 10, 10, 10, 0).ToString(RESTRICT_DATE_FORMAT, CultureInfo.InvariantCulture)
                    + "'";
                }
                else
                {
                    MqUtilsNET.MqEventLog.LogInformation("MessageID being applied:" + messageID);
                    MailItem item = (MailItem)_outlookNamespace.GetItemFromID(messageID, olParentFolder.StoreID);
                    dateFilter = "[LastModificationTime] > '" + item.LastModificationTime.ToString(RESTRICT_DATE_FORMAT, CultureInfo.InvariantCulture) + "'";
                }
                // Both branches above set a filter, so the restricted collection is the one
                // normally returned.
                if (dateFilter != "")
                {
                    mails = olParentFolder.Items.Restrict(dateFilter);
                }
                else
                {
                    mails = olParentFolder.Items;
                }

                MqUtilsNET.MqEventLog.LogInformation("No of Mails are: " + mails.Count);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return mails;
        }

        /// <summary>
        /// Loads every UID stored in the mail-integration UID table and passes them to
        /// DumpDuplicates; any failure is wrapped, logged and rethrown.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.Items RemoveDuplicates(Microsoft.Office.Interop.Outlook.Items mails)
        {
            var nmails = new Microsoft.Office.Interop.Outlook.Items();
            try
            {
                var recordset = new ADODB.Recordset();
                ArrayList processedMessages = new ArrayList();
                String sSQL = String.Format("SELECT {0} FROM {1} ", MqCenUtils.BracketString(CenUtilsNETConstants.FLD_UID),
                MqCenUtils.BracketString(CenUtilsNETConstants.TBL_MAIL_INTEGRATION_UIDLS));
                // Opens a keyset cursor on the project's data connection, and the whole UID column
                // is read into memory before any mail is compared.
                recordset.Open(sSQL, MqCenUtils.GetDatConnection(_project.DataStores),
                       ADODB.CursorTypeEnum.adOpenKeyset, ADODB.LockTypeEnum.adLockOptimistic, 1);
                while (!recordset.EOF)
                {
                    processedMessages.Add(recordset.Fields[CenUtilsNETConstants.FLD_UID].Value);
                    recordset.MoveNext();
                }
                nmails = DumpDuplicates(nmails, mails, processedMessages);
            }
            catch (Exception ex)
            {
                throw MqUtilsNET.MqEventLog.LogError(MqUtilsNET.MqException.Wrap(ex));
            }
            return nmails;
        }

        /// <summary>
        /// Keeps only the mails whose EntryID does not appear among the stored UIDs.
        /// ArrayList.Contains uses Equals, so an ID matches only a stored value with the same type
        /// and exact text.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.Items DumpDuplicates(Microsoft.Office.Interop.Outlook.Items nmails, Microsoft.Office.Interop.Outlook.Items mails, ArrayList _processedMessages)
        {
            try
            {
                foreach (var mail in mails)
                {
                    // An item that is not a MailItem makes this cast throw; the catch logs it and
                    // returns the mails added before that point.
                    string entryID = ((MailItem)mail).EntryID;
                    if (!_processedMessages.Contains(entryID))
                    {
                        nmails.Add(mail);
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return nmails;
        }

        /// <summary>
        /// Turns each mail into an MqEMail, saving its attachments to disk as a side effect. An
        /// exception stops the loop, and only the mails converted before it are returned.
        /// </summary>
        private List<MqEMail> ProcessMails(Microsoft.Office.Interop.Outlook.Items mails)
        {
            var folderMail = new List<MqEMail>();
            try
            {
                if (mails != null && mails.Count > 0)
                {
                    // Items that are not mails (meeting requests, reports) are left out, so the
                    // loop goes on past them.
                    foreach (object item in mails)
                    {
                        // Meeting requests and reports are not MailItem, so the cast gives null
                        // for them.
                        MailItem mail = item as MailItem;
                        if (mail == null)
                        {
                            continue;
                        }
                        MqUtilsNET.MqEventLog.LogInformation(mail.Subject);
                        MqUtilsNET.MqEventLog.LogInformation("Starting with:" + mail.Subject + "Contains attachment:" + mail.Attachments.Count);
                        // Both EmailUTCDate and TimeStamp come from ReceivedTime in UTC, while
                        // MessageDate keeps the local CreationTime. From is null when Outlook
                        // reports no sender.
                        var em = new MqEMail
                        {
                            Attachments = ParseAttachments(mail),
                            BCC = mail.BCC,
                            BodyText = mail.Body,
                            CC = mail.CC,
                            EmailUTCDate = mail.ReceivedTime.ToUniversalTime(),
                            From = mail.Sender?.Address,
                            MessageDate = mail.CreationTime,
                            UID = mail.EntryID,
                            Recipients = Getrecipents(mail.Recipients),
                            TimeStamp = mail.ReceivedTime.ToUniversalTime(),
                            Subject = mail.Subject,
                        };
                        // For HTML mail the HTML source replaces the plain-text body and HTMLBody
                        // is flagged, so readers of BodyText must check that flag.
                        if (mail.BodyFormat == OlBodyFormat.olFormatHTML)
                        {
                            em.HTMLBody = true;
                            em.BodyText = mail.HTMLBody;
                        }
                        folderMail.Add(em);
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return folderMail;
        }

        /// <summary>
        /// Returns null, not an empty list, when the folder cannot be opened, so callers must
        /// handle both.
        /// </summary>
        public List<MqEMail> ProcessIncomingEmails()
        {
            var _olParentFolder = GetMails();
            List<MqEMail> _emailsFound = null;
            if (_olParentFolder != null)
            {
                _emailsFound = GetList(_olParentFolder);
            }

            return _emailsFound;
        }

        /// <summary>
        /// Saves each attachment and returns the saved paths joined as "path;" pairs, for example
        /// "a.pdf;b.txt;" with full paths. Attachments whose path comes back empty are skipped.
        /// </summary>
        private string ParseAttachments(MailItem mail)
        {
            var urlsAttachment = new List<string>();
            try
            {
                if (mail.Attachments.Count > 0)
                {
                    MqUtilsNET.MqEventLog.LogInformation("Found " + mail.Attachments.Count + " Attachments.");
                    int attaWrited = 0;
                    foreach (Attachment attachment in mail.Attachments)
                    {
                        // FileName is preferred when present; DisplayName is the fallback for
                        // attachments without one.
                        var name = attachment.DisplayName;
                        if (!MqUtilsNET.MqCenUtils.IsNullOrEmpty(attachment.FileName))
                        {
                            name = attachment.FileName;
                        }

                        MqUtilsNET.MqEventLog.LogInformation(name);
                        var path = GetEmailAttachmentPath(name, mail.EntryID);
                        MqUtilsNET.MqEventLog.LogInformation("path Assigned");
                        if (!string.IsNullOrEmpty(path))
                        {
                            attachment.SaveAsFile(path);
                            attaWrited = VerifyAttachment(path, attaWrited, urlsAttachment);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }
            return string.Concat(urlsAttachment);
        }

        /// <summary>
        /// Each call makes a fresh GUID folder under DataFilesLocation, so each attachment, even
        /// from the same mail, lands in its own folder. Returns an empty string when the name is
        /// rejected or a step throws.
        /// </summary>
        public string GetEmailAttachmentPath(string FileName, string UIDMAil)
        {
            MqUtilsNET.MqEventLog.LogInformation("starting GetMailAttachmentPath in:" + _project.DataFilesLocation);
            var newFileName = string.Empty;
            var attachmentsDir = _project.DataFilesLocation;
            MqUtilsNET.MqEventLog.LogInformation("filename=" + FileName + " UIDMAIL:" + UIDMAil + " attDir:" + attachmentsDir);
            try
            {
                string guid = Guid.NewGuid().ToString();
                attachmentsDir = Path.Combine(attachmentsDir, guid);
                if (!Directory.Exists(attachmentsDir))
                {
                    Directory.CreateDirectory(attachmentsDir);
                }

                var attachmentFolder = attachmentsDir;
                // Strips any directory part from the attachment name, so "x\\y\\a.pdf" becomes
                // "a.pdf" before it is combined with the folder.
                FileName = Path.GetFileName(FileName);
                newFileName = FileName;
                MqEventLog.LogInformation($"The directory for the attachment is:{attachmentsDir} And the Filename is :{FileName}");
                attachmentsDir = Path.Combine(attachmentsDir, FileName);
                // Rejects a name whose resolved parent is not the GUID folder itself, for example
                // one that resolves to a different directory after normalization.
                if (!IsInsideFolder(attachmentFolder, attachmentsDir))
                {
                    MqEventLog.LogInformation("Invalid attachment file name " + FileName, logType: MqEventLog.EventLogLevel.Error);
                    return string.Empty;
                }

                // Only the bare name is checked against the limit. FixLongNames then shortens it
                // relative to the folder length, and if it fails newFileName is left empty.
                if (FileName.Length >= CenUtilsNETConstants.PATH_MAX_CHARACTER_LIMIT)
                {
                    MqEventLog.LogInformation("File Name to long for " + FileName, logType: MqEventLog.EventLogLevel.Error);
                    if (!FixLongNames(FileName, ReservedNamesRegularAttachments, attachmentFolder, out newFileName))
                    {
                        MqEventLog.LogInformation("Error on creating the file with a shorten name", logType: MqEventLog.EventLogLevel.Error);
                    }
                }

                newFileName = RemoveUnvalidNames(newFileName);
                // The result is a full path inside the GUID folder, not just a name.
                newFileName = GetUniqueFileName(attachmentFolder, newFileName);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, logType: MqUtilsNET.MqEventLog.EventLogLevel.Error);
            }

            MqUtilsNET.MqEventLog.LogInformation("New name with path:" + newFileName);
            return newFileName;
        }

        /// <summary>
        /// Compares the normalized folder, with trailing separators trimmed, to the full path's
        /// parent directory, ignoring case. For example, folder "C:\\d\\g\\" and path
        /// "C:\\d\\g\\a.pdf" both resolve to "C:\\d\\g" and match.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullParent = Path.GetDirectoryName(Path.GetFullPath(path));
            return string.Equals(fullFolder, fullParent, StringComparison.OrdinalIgnoreCase);
        }

        private string GetUniqueFileName(string attachmentsDir, string newName)
        {
            string uniqueFileName = string.Empty;
            try
            {
                // Returns an empty string if the helper throws, because the catch only logs.
                uniqueFileName = MqUtilsNET.MqFileUtils.GetUniqueFileName(Path.Combine(attachmentsDir, newName));
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, logType: MqUtilsNET.MqEventLog.EventLogLevel.Error);
            }

            MqUtilsNET.MqEventLog.LogInformation("new name:" + uniqueFileName);
            return uniqueFileName;
        }

        private string RemoveUnvalidNames(string newName)
        {
            try
            {
                // On failure the name passed in is returned unchanged.
                newName = MqUtilsNET.MqFileUtils.GetValidFileName(newName);
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex, logType: MqUtilsNET.MqEventLog.EventLogLevel.Error);
            }
            return newName;
        }

        /// <summary>
        /// Shortens a name to fit the space left after the directory, then reserves it in the
        /// shared list. If that name is taken, it tries suffixes 1 to 999, so with "rep" and "rep1"
        /// reserved the result is "rep2". It returns false with an empty name only when all 999 are
        /// taken.
        /// </summary>
        private bool FixLongNames(string FileName, ArrayList reservedNamesRegularAttachments, string attachmentsDir, out string newName)
        {
            bool fixedName = false;
            newName = string.Empty;
            int currentDirLenght = attachmentsDir.Length;
            // If the directory alone is at or above PATH_MAX_CHARACTER_LIMIT, the limit passed
            // here is zero or negative.
            String truncName = MqUtils.ShortenFilenameToCharLimit(CenUtilsNETConstants.PATH_MAX_CHARACTER_LIMIT - currentDirLenght, FileName, reservedNamesRegularAttachments);

            if (!reservedNamesRegularAttachments.Contains(truncName))
            {
                reservedNamesRegularAttachments.Add(truncName);
                fixedName = true;
                newName = truncName;
            }
            else
            {
                for (int i = 1; i < 1000; i++)
                {
                    // A free suffixed name is not added to the reserved list, so a later call can
                    // get the same name again.
                    if (!reservedNamesRegularAttachments.Contains(truncName + i))
                    {
                        truncName = truncName + i;
                        fixedName = true;
                        // Setting i to 1000 ends the loop after the first free suffix.
                        i = 1000;
                        newName = truncName;
                    }
                }
            }

            return fixedName;
        }

        /// <summary>
        /// Adds the path and its separator first, then takes both back out if the file did not get
        /// written, so the list only ever holds "path", ";" pairs for files that exist. The counter
        /// is raised and lowered the same way.
        /// </summary>
        private int VerifyAttachment(string path, int attaWrited, List<string> attachURLS)
        {
            attaWrited++;
            attachURLS.Add(path);
            attachURLS.Add(";");
            if (!File.Exists(path))
            {
                MqUtilsNET.MqEventLog.LogInformation("Error on saving the file.", logType: MqEventLog.EventLogLevel.Error);
                attaWrited--;
                attachURLS.Remove(path);
                // Removes the last separator, the one added just above, which keeps earlier pairs
                // intact.
                attachURLS.RemoveAt(attachURLS.LastIndexOf(";"));
            }
            return attaWrited;
        }
    }
}
