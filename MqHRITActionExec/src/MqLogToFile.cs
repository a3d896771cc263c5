/*
 * Appends timestamped messages to a per-day text file in an ActionExecLogs folder, under the app's
 * server location or, when that is empty, beside the running assembly.
 */
using MqCenX20;
using System;
using System.IO;
using System.Reflection;

namespace MqHRITActionExec
{
  class MqLogToFile
  {
    private string mInstallPath = "";

    public MqLogToFile(IMqCenApp cenApp)
    {
      mInstallPath = cenApp.ServerLocation;
    }

    public void LogAction(string msg)
    {
      // Day, month and year are joined without zero-padding, so each calendar day gets its own
      // file.
      string name = DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + ".log";
      string log = "";
      string logPath = mInstallPath;
      if (logPath == "")
      {
        logPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      }
      logPath = Path.Combine(logPath, "ActionExecLogs");
      if (!Directory.Exists(logPath))
      {
        Directory.CreateDirectory(logPath);
      }
      logPath = Path.Combine(logPath, name);
      MqUtilsNET.MqEventLog.LogInformation("Logging to file:" + name);
      // The whole existing file is read and rewritten with the new line appended, so each call
      // rewrites the entire day's log.
      if (File.Exists(logPath))
      {
        StreamReader streamReader = new StreamReader(logPath);
        log = streamReader.ReadToEnd();
        streamReader.Close();
      }
      log = log + Environment.NewLine + DateTime.Now + "   -   " + msg;
      File.WriteAllText(logPath, log);
    }
  }
}
