using MqCenCore;
using MqUtilsNET;
using System;

namespace RecordImporter
{
    /// <summary>
    /// How far an import run has come. Its status (the percentage of the estimated total) is
    /// reported at most once every STATUS_INTERVAL_MINUTES, and only when a total is estimated.
    /// </summary>
    public class ProgressOfItemsProcessed
    {
        public const int STATUS_INTERVAL_MINUTES = 1;

        private DateTime _lastStatus = DateTime.MinValue;

        public DateTime StartTime { get; set; } = DateTime.Now;
        public int TotalProcessed { get; set; }
        public int TotalEstimated { get; set; }
        public int CurrentPage { get; set; }
        public int PageSize { get; set; }
        public string LastItemProcessed { get; set; } = "";

        public int ProgressPercentage
        {
            get { return TotalEstimated > 0 ? Math.Min(100, TotalProcessed * 100 / TotalEstimated) : 0; }
        }

        public bool ShouldUpdateStatus()
        {
            return TotalEstimated > 0 && (DateTime.Now - _lastStatus).TotalMinutes >= STATUS_INTERVAL_MINUTES;
        }

        /// <summary>Notes a finished page of the operation in the rule's log; the status was reported now.</summary>
        public void OnPageComplete(string operation, ImportRule rule)
        {
            _lastStatus = DateTime.Now;
            rule.Logger.LogInformation(operation + ": page " + CurrentPage + " done, " + ProgressPercentage + " %.", MqEventLog.EventLogLevel.Debug);
        }
    }
}
