using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MqUtilsNET
{
    /// <summary>Runs the product's other programs (under Mono a managed .exe runs on mono itself).</summary>
    public class VNProcess
    {
        /// <summary>Runs the program in its own folder and waits for it; its exit code.</summary>
        public int RunCommand(string program, string arguments)
        {
            return RunCommand(program, arguments, true, true, 0, ProcessPriorityClass.Normal);
        }

        /// <summary>
        /// Runs the program in its own folder, without a window when hidden, at the priority;
        /// with waitForExit it waits (at most timeoutSeconds when that is above 0) and returns the
        /// exit code, else it returns 0 at once.
        /// </summary>
        public int RunCommand(string program, string arguments, bool waitForExit, bool hidden, int timeoutSeconds, ProcessPriorityClass priority)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = hidden,
                WorkingDirectory = Path.GetDirectoryName(program)
            };
            using (Process process = Process.Start(info))
            {
                MqEventLog.LogInformation("VNProcess.RunCommand started " + program + " " + arguments, MqEventLog.EventLogLevel.DebugInfo);
                try
                {
                    process.PriorityClass = priority;
                }
                catch (InvalidOperationException)
                {
                    // The program has already ended.
                }
                if (!waitForExit)
                {
                    return 0;
                }
                if (!process.WaitForExit(timeoutSeconds > 0 ? timeoutSeconds * 1000 : Timeout.Infinite))
                {
                    MqEventLog.LogWarning("VNProcess.RunCommand: " + program + " did not end within " + timeoutSeconds + " s");
                    return -1;
                }
                return process.ExitCode;
            }
        }
    }

    /// <summary>What the product's utilities program (VNConfigUtils.exe) does, given as its argument.</summary>
    public enum AppExecutableActions
    {
        SyncGoogle = 1,
        SyncGoogleFull = 2
    }

    /// <summary>The computer the program runs on.</summary>
    public static class LocalComputer
    {
        /// <summary>How busy the processors are, in percent, measured over one second.</summary>
        public static float GetCPUUsagePercentage()
        {
            using (var counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
            {
                counter.NextValue();
                Thread.Sleep(1000);
                return counter.NextValue();
            }
        }
    }
}
