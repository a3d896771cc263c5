using System;

namespace MqCenCore
{
    /// <summary>
    /// A mail integration: a record of the Messages project (ProjTemplate.BRAVOVIOMessages) naming
    /// a mailbox whose new mail the product reads (002's MAPIClient), and the last mail processed.
    /// The project's data-files folder keeps the mails' attachments, and its data store the UIDs
    /// of the mails already processed (tblMailIntegrationUIDLs).
    /// </summary>
    public class MqMailIntegration
    {
        public MqMailIntegration(VNProject project, int id)
        {
            Project = project;
            DtsRecord record = project.Records.GetRecord(id);
            EMailAddress = record.GetFieldValueS(ConfigurationItem.DtsFields.EMailAddress);
            Mailbox = record.GetFieldValueS(ConfigurationItem.DtsFields.Mailbox);
            LastProcessedEmailUID = record.GetFieldValueS(ConfigurationItem.DtsFields.LastProcessedEmailUID);
            TimeStamp = record.GetFieldValueD(ConfigurationItem.DtsFields.TimeStamp);
        }

        public VNProject Project { get; private set; }
        /// <summary>The account, whose store holds the mailbox.</summary>
        public string EMailAddress { get; set; }
        /// <summary>The folder read: the store's INBOX when this is the address itself.</summary>
        public string Mailbox { get; private set; }
        public string LastProcessedEmailUID { get; set; }
        public DateTime TimeStamp { get; private set; }
    }

    /// <summary>How a mail integration is run; the mail client keeps it.</summary>
    public class MailIntegrationParameters
    {
    }

    /// <summary>A mail read from a mailbox, its attachments saved as files ("path;" each).</summary>
    public class MqEMail
    {
        public string UID { get; set; }
        public string From { get; set; }
        public string Recipients { get; set; }
        public string CC { get; set; }
        public string BCC { get; set; }
        public string Subject { get; set; }
        public string BodyText { get; set; }
        /// <summary>Whether BodyText is the HTML body.</summary>
        public bool HTMLBody { get; set; }
        public string Attachments { get; set; }
        public DateTime MessageDate { get; set; }
        public DateTime EmailUTCDate { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
