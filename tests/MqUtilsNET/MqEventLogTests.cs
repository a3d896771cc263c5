/*
 * Checks two things: the event log keeps a message only when its level lies within the current log
 * level, and wrapping an exception keeps it as the inner exception while naming the catching
 * method. Entries are found by a fresh marker text among the newest entries of the log.
 */
using MqUtilsNET;
using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Census.Tests.MqUtilsNETTests
{
    public class MqEventLogTests
    {
        // The entries land in the folder MONO_EVENTLOG_TYPE names (set by scripts/test.sh); the
        // newest few are read, as the whole log is slow to read there.
        private static bool Logged(string marker)
        {
            EventLogEntryCollection entries = new EventLog(MqEventLog.EVENT_LOG).Entries;
            int count = entries.Count;
            // The window starts at count - 10, floored at 0, and spans at most 10 entries. With 25
            // entries it reads indexes 15 to 24; with 4 it reads 0 to 3.
            return Enumerable.Range(Math.Max(0, count - 10), Math.Min(10, count)).Select(i => entries[i])
                .Any(e => e.Source == MqEventLog.EVENT_SOURCE && e.Message.Contains(marker));
        }

        [Fact]
        public void OnlyMessagesUpToTheCurrentLevelAreWritten()
        {
            // The level is static and shared by every test, so it is saved here and put back in
            // finally.
            var saved = MqEventLog.CurrentLogLevel;
            try
            {
                // A new GUID keeps entries written by earlier runs from matching.
                string marker = Guid.NewGuid().ToString();
                MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.Information;
                MqEventLog.LogInformation("info " + marker, MqEventLog.EventLogLevel.InformativeMessage, "Job", "Job.cs");
                MqEventLog.LogInformation("debug " + marker, MqEventLog.EventLogLevel.DebugLevel4);
                var ex = new InvalidOperationException("error " + marker);
                // LogError returns the very exception it was given.
                Assert.Same(ex, MqEventLog.LogError(ex, MqEventLog.EventLogLevel.ERROR_MSG));
                MqEventLog.LogWarning("warning " + marker);

                // The caller and file passed to LogInformation are prefixed as "[caller in file]".
                Assert.True(Logged("[Job in Job.cs] info " + marker));
                Assert.False(Logged("debug " + marker));
                Assert.True(Logged("error " + marker));
                Assert.True(Logged("warning " + marker));

                // At ErrorsOnly, informational messages are dropped, while a Critical error is
                // still written.
                MqEventLog.CurrentLogLevel = MqEventLog.EventLogLevel.ErrorsOnly;
                MqEventLog.LogInformation("quiet " + marker);
                MqEventLog.LogError("loud " + marker, MqEventLog.EventLogLevel.Critical);
                Assert.False(Logged("quiet " + marker));
                Assert.True(Logged("loud " + marker));
            }
            finally
            {
                MqEventLog.CurrentLogLevel = saved;
            }
        }

        [Fact]
        public void WrapNamesTheCatchingMethodAndKeepsTheCause()
        {
            var cause = new ArgumentException("bad value");
            Exception wrapped = MqException.Wrap(cause);
            Assert.Same(cause, wrapped.InnerException);
            Assert.Contains(nameof(WrapNamesTheCatchingMethodAndKeepsTheCause), wrapped.Message);
            Assert.Contains("bad value", wrapped.Message);
        }
    }
}
