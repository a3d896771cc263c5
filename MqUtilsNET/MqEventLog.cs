using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace MqUtilsNET
{
    /// <summary>
    /// Writes the product's messages to the event log (source "Census" in the Application log).
    /// A message is written only when its level is not above CurrentLogLevel; errors and the
    /// always-on levels pass at every setting. Under Mono the entries land in the folder named by
    /// MONO_EVENTLOG_TYPE=local:folder. Logging never throws to the caller.
    /// </summary>
    public static class MqEventLog
    {
        public const string EVENT_SOURCE = "Census";
        public const string EVENT_LOG = "Application";
        // The value of the server key that holds the numeric level.
        private const string LOGLEVEL_VALUE = "LogLevel";
        private static readonly object _lock = new object();

        /// <summary>
        /// Names of several families stand for the same few levels; each higher value adds more
        /// detail. A message of level L is written when L &lt;= CurrentLogLevel.
        /// </summary>
        public enum EventLogLevel
        {
            LogAlways = 0, Fatal = 0, Critical = 0, Highest = 0, HighPriority = 0, LOG_URGENT = 0,
            Error = 1, LogError = 1, ERROR_MSG = 1, ErrorsOnly = 1, LOG_HIGH = 1,
            WarningMessage = 2, HighlightedMessage = 2, HighlightInfo = 2,
            Minimal = 4, Minimum = 4, Minimal_information = 4, AdminSuccessesInformation = 4, Normal = 4, Medium = 4,
            Information = 8, Info = 8, INFO = 8, InformativeMessage = 8, Low = 8,
            Detailed_information = 16, DetailedInfo = 16, INFO_DETAIL = 16, MoreDetailOrMoreVerbose = 16, Verbose = 16, LOG_DETAILS = 16, LowLevel = 16,
            Debug = 32, DEBUG = 32, LOG_DEBUG = 32, DebugInfo = 32, DebugLow = 32, DebugLevel4 = 32,
            DebugDetail = 64, DevErrorsInformation = 64, CustomOption2 = 64, NoMultimedia = 64, ToLogFileOnly = 64,
            EnableAll = 128
        }

        private static EventLogLevel? _currentLogLevel;

        /// <summary>
        /// The installation's level, read once from the registry (default Information).
        /// </summary>
        public static EventLogLevel CurrentLogLevel
        {
            get
            {
                if (_currentLogLevel == null)
                {
                    _currentLogLevel = ReadLogLevel();
                }
                return _currentLogLevel.Value;
            }
            set { _currentLogLevel = value; }
        }

        private static EventLogLevel ReadLogLevel()
        {
            try
            {
                using (var regKey = Registry.LocalMachine.OpenSubKey(CenUtilsNETConstants.SERVER_REGISTRYKEY, false))
                {
                    object level = regKey?.GetValue(LOGLEVEL_VALUE);
                    if (level != null)
                    {
                        return (EventLogLevel)Convert.ToInt32(level);
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable registry leaves the default.
            }
            return EventLogLevel.Information;
        }

        private static bool IsLogged(EventLogLevel logType)
        {
            return logType <= CurrentLogLevel;
        }

        /// <summary>
        /// Returns the exception, so callers can write "throw MqEventLog.LogError(ex)".
        /// </summary>
        public static Exception LogError(Exception ex, EventLogLevel logType = EventLogLevel.Error)
        {
            if (ex != null)
            {
                Write(ex.ToString(), logType, EventLogEntryType.Error);
            }
            return ex;
        }

        /// <summary>The message, then the exception.</summary>
        public static Exception LogError(Exception ex, string message)
        {
            Write(message + "\n" + ex, EventLogLevel.Error, EventLogEntryType.Error);
            return ex;
        }

        public static void LogError(string msg, EventLogLevel logType = EventLogLevel.Error)
        {
            Write(msg, logType, EventLogEntryType.Error);
        }

        public static void LogWarning(string msg, EventLogLevel logType = EventLogLevel.WarningMessage)
        {
            Write(msg, logType, EventLogEntryType.Warning);
        }

        public static void LogWarning(Exception ex, EventLogLevel logType = EventLogLevel.WarningMessage)
        {
            Write(ex?.ToString(), logType, EventLogEntryType.Warning);
        }

        /// <summary>
        /// method and file name where the message comes from, when the caller gives them.
        /// </summary>
        public static void LogInformation(string msg, EventLogLevel logType = EventLogLevel.Information, string method = null, string file = null)
        {
            if (!string.IsNullOrEmpty(method) || !string.IsNullOrEmpty(file))
            {
                msg = "[" + method + (string.IsNullOrEmpty(file) ? "" : " in " + file) + "] " + msg;
            }
            Write(msg, logType, EventLogEntryType.Information);
        }

        private static void Write(string msg, EventLogLevel logType, EventLogEntryType entryType)
        {
            if (!IsLogged(logType))
            {
                return;
            }
            try
            {
                lock (_lock)
                {
                    if (!EventLog.SourceExists(EVENT_SOURCE))
                    {
                        EventLog.CreateEventSource(EVENT_SOURCE, EVENT_LOG);
                    }
                    // The event log refuses entries longer than 32766 characters.
                    if (msg != null && msg.Length > 31000)
                    {
                        msg = msg.Substring(0, 31000);
                    }
                    EventLog.WriteEntry(EVENT_SOURCE, msg ?? "", entryType);
                }
            }
            catch (Exception)
            {
                // The log is the last resort for errors; a failure to write it is ignored.
            }
        }
    }
}
