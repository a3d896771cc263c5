using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Sends the installation's own notices (e.g. that a sync has stalled): a mail queued in the
    /// Actions project's mail queue, from and to the address of the SystemNotificationsEmail
    /// setting.
    /// </summary>
    public class SystemNotificationSender
    {
        private const string TBL_MAIL_QUEUE = "tblMailQueue";

        private readonly MqCensusSessionCore _session;

        public SystemNotificationSender(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void Send(string subject, string body)
        {
            string address = new ConfigurationItemManager(_session).GetSettingValue(ConfigurationItemManager.Setting.SystemNotificationsEmail);
            VNDataStore queue = _session.Projects.Get(VNProject.ProjTemplate.Actions).DataStore(VNDataStore.DataStoreType.cenDat);
            var sql = new SQLStatementBuilder();
            sql.Start_Insert(TBL_MAIL_QUEUE);
            sql.AddInsertField("nID", MqCenUtils.IfNullL(queue.ExecuteScalar("SELECT MAX([nID]) FROM [" + TBL_MAIL_QUEUE + "]")) + 1);
            sql.AddInsertField("tFrom", address);
            sql.AddInsertField("tRecipients", address);
            sql.AddInsertField("tSubject", subject);
            sql.AddInsertField("mBodyText", body);
            queue.ExecuteNonQuery(sql);
            MqEventLog.LogInformation("Queued the notice '" + subject + "' to " + address);
        }
    }

    /// <summary>Text field values as the product compares them.</summary>
    public static class DtsField_Text
    {
        /// <summary>Equal but for case and surrounding blanks (null is empty).</summary>
        public static bool Equal(string text1, string text2)
        {
            return string.Equals((text1 ?? "").Trim(), (text2 ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
