namespace MqHRITActionExec
{
    /// <summary>Values the action handlers share: the closed states of tickets and the columns of tblMailQueue.</summary>
    internal static class Constants
    {
        public const string HD_CLOSED_STATE_VALUE = "Closed";
        public const string CM_CLOSED_STATE_VALUE = "Closed";

        public const string FLD_ID = "nID";
        public const string FLD_FROM = "tFrom";
        public const string FLD_RECIPIENTS = "tRecipients";
        public const string FLD_CC = "tCC";
        public const string FLD_SUBJECT = "tSubject";
        public const string FLD_BODY_TEXT = "mBodyText";
        public const string FLD_mATTACHMENTS = "mAttachments";
        public const string FLD_HTML_BODY = "fHTMLBody";
        public const string FLD_REPLY_TO = "tReplyTo";
        public const string FLD_MESSAGE_ID = "nMessageID";
        public const string FLD_REQUIRE_RECEIPT = "fRequireReceipt";

        /// <summary>Statuses of an action's record (its Status field) that people set.</summary>
        public const int STATUS_APPROVED = 20;
        public const int STATUS_REJECTED = 30;
        public const int STATUS_COMPLETED = 40;
        public const int STATUS_AWAITING_APPROVAL = 14;
    }
}
