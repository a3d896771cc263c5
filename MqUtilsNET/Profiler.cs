using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace MqUtilsNET
{
    /// <summary>
    /// Times named sections of a long job. Start opens a section (sections nest), Stop closes the
    /// last one opened and adds its time to the section's total, Finish logs the totals at Debug
    /// level. With logEachSection every Stop also logs the time of that one run.
    /// </summary>
    public class Profiler
    {
        private readonly bool _logEachSection;
        private readonly Stack<KeyValuePair<string, Stopwatch>> _open = new Stack<KeyValuePair<string, Stopwatch>>();
        private readonly Dictionary<string, TimeSpan> _totals = new Dictionary<string, TimeSpan>();
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();

        public Profiler() : this(false)
        {
        }

        public Profiler(bool logEachSection)
        {
            _logEachSection = logEachSection;
        }

        public void Start(string section)
        {
            _open.Push(new KeyValuePair<string, Stopwatch>(section ?? "", Stopwatch.StartNew()));
        }

        /// <summary>A Stop without an open section does nothing.</summary>
        public void Stop()
        {
            if (_open.Count == 0)
            {
                return;
            }
            var section = _open.Pop();
            section.Value.Stop();
            _totals.TryGetValue(section.Key, out TimeSpan total);
            _totals[section.Key] = total + section.Value.Elapsed;
            _counts.TryGetValue(section.Key, out int count);
            _counts[section.Key] = count + 1;
            if (_logEachSection)
            {
                MqEventLog.LogInformation("Profiler: " + section.Key + " took " + section.Value.ElapsedMilliseconds + " ms", MqEventLog.EventLogLevel.Debug);
            }
        }

        /// <summary>Closes the sections still open, logs the totals and starts over.</summary>
        public void Finish()
        {
            while (_open.Count > 0)
            {
                Stop();
            }
            var report = new StringBuilder("Profiler totals:");
            foreach (var total in _totals.OrderByDescending(t => t.Value))
            {
                report.Append("\n" + total.Key + ": " + (long)total.Value.TotalMilliseconds + " ms in " + _counts[total.Key] + " run(s)");
            }
            MqEventLog.LogInformation(report.ToString(), MqEventLog.EventLogLevel.Debug);
            _totals.Clear();
            _counts.Clear();
        }
    }
}
