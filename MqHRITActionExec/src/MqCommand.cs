/*
 * Runs an external program for an action without going through the shell. HandleRunCommand
 * resolves the action's macros into the command text, logs it in validate mode and passes it to
 * RunCommand in execute mode. It then marks the action OKComplete and saves it. RunCommand splits
 * the line into program and arguments and starts the process without waiting for it to end.
 */
using MqCenCore;
using MqCenX20;
using MqDBTools404;
using MqUtilsNET;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace MqHRITActionExec
{
    internal class MqCommand
    {
        /// <summary>
        /// The action is marked OKComplete once the process has been started, not when it ends.
        /// RunCommand logs a failure and rethrows it, so this catch logs it again and returns false
        /// without saving the action.
        /// </summary>
        public bool HandleRunCommand(IMqCenApp cenApp, CMqProject actionsProject, VNAction actTemp, CMqDataStore actionsDB, ExecutableActions.ExecuteMode execMode)
        {
            try
            {
                actTemp.ExecStart = DateTime.Now;
                string command = actTemp.Command;

                MqMacroHelper mh = new MqMacroHelper();
                command = mh.ResolveMacros(command, false, actTemp.ID, actionsProject, cenApp);

                MqEventLog.LogInformation("Running Action ID:" + actTemp.ID + " with Command: " + command, MqEventLog.EventLogLevel.Debug, "HandleRunCommand");
                if (execMode == ExecutableActions.ExecuteMode.ExecuteModeValidateOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                {
                    MqLogToFile lf = new MqLogToFile(cenApp);
                    lf.LogAction("Running Action " + actTemp.ID + " in log mode - Command would have been executed: " + command);
                }
                if (execMode == ExecutableActions.ExecuteMode.ExecuteActionsOnly || execMode == ExecutableActions.ExecuteMode.ExecuteModeBoth)
                {
                    RunCommand(command);
                }
                // This is reached in every mode, including a mode in which neither branch ran.
                actTemp.ExecStatus = VNAction.ExecutionStatus.OKComplete;
                actTemp.ExecEnd = DateTime.Now;
                return actTemp.Save(actionsDB);
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                return false;
            }

        }


        public void RunCommand(string commandLine)
        {
            try
            {
                // A quoted program comes first; quotes further on are the arguments'.
                Regex reg = new Regex("^\\s*\".*?\"", RegexOptions.IgnoreCase);

                Match m = reg.Match(commandLine);
                string file;
                string args;
                if (m.Success)
                {
                    // For "C:\Tools\run.exe" -x 1, file keeps its quotes and args becomes " -x 1"
                    // with a leading space. Replace removes every occurrence of the quoted text,
                    // not just the first one.
                    file = m.Value;
                    args = commandLine.Replace(file, string.Empty);
                }
                else
                {
                    // Without a leading quote the line splits at the first space only: run.exe -x
                    // 1 gives file run.exe and args -x 1, and a line with no space leaves args
                    // empty.
                    char[] sep = { ' ' };
                    string[] splitted = commandLine.Split(sep, 2);
                    file = splitted[0];
                    if (splitted.Length > 1)
                    {
                        args = splitted[1];
                    }
                    else
                    {
                        args = string.Empty;
                    }
                }

                MqEventLog.LogInformation("Calling exec on file " + file + " with args " + args);

                Process p = new Process();
                p.StartInfo.FileName = file;
                p.StartInfo.Arguments = args;
                p.StartInfo.CreateNoWindow = true;
                // UseShellExecute has to be false for standard output to be redirected.
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Start returns as soon as the process is launched; this method never waits for it
                // to exit and never reads an exit code.
                p.Start();
                // The output is read as it comes, so a chatty program never waits on a full pipe.
                p.BeginOutputReadLine();
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(MqException.Wrap(ex));
                // Rethrown after logging so that HandleRunCommand sees the failure and returns
                // false.
                throw;
            }
        }

    }
}
