/*
 * A Windows service that runs ServiceTasksExecuter.ExecuteAll on a System.Timers.Timer whose
 * period comes from the IntervalSeconds app setting; stopping the service stops the timer.
 */
using MqUtilsNET;
using System.Configuration;
using System.ServiceProcess;
using System.Timers;

namespace RalmeVik
{
    /// <summary>
    /// The service the installer registers: every IntervalSeconds (appSettings of RalmeVik.exe.config)
    /// its timer runs one cycle of ServiceTasksExecuter.ExecuteAll.
    /// </summary>
    public class RalmeVikService : ServiceBase
    {
        private Timer _timer;

        public RalmeVikService()
        {
            ServiceName = "RalmeVikService";
        }

        protected override void OnStart(string[] args)
        {
            // The setting is in seconds and the timer takes milliseconds, so 60 gives 60000. A
            // missing or non-numeric value makes int.Parse throw, and 0 is refused by Timer.
            _timer = new Timer(1000.0 * int.Parse(ConfigurationManager.AppSettings["IntervalSeconds"]));
            // Each tick builds a new executer, and the timer keeps firing on schedule, so a cycle
            // longer than the interval can overlap the next one.
            _timer.Elapsed += (sender, e) => new ServiceTasksExecuter().ExecuteAll();
            _timer.Start();
            MqEventLog.LogInformation("RalmeVikService started: a cycle every " + _timer.Interval / 1000 + " s");
        }

        protected override void OnStop()
        {
            _timer.Stop();
            MqEventLog.LogInformation("RalmeVikService stopped");
        }

        public static void Main()
        {
            Run(new RalmeVikService());
        }
    }
}
