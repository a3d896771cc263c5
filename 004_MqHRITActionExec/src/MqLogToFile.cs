using MqCenX20;
using System;
using System.IO;
using System.Reflection;

namespace MqHRITActionExec
{
  /// <summary>
  /// Writes one log file per day under ActionExecLogs in the server location, or beside the
  /// assembly when that location is empty.
  /// </summary>
  class MqLogToFile
  {
    private string mInstallPath = "";

    public MqLogToFile(IMqCenApp cenApp)
    {
      mInstallPath = cenApp.ServerLocation;
    }

    public void LogAction(string msg)
    {
      // Day and month are not zero-padded, e.g. 5 March 2024 gives "5_3_2024.log".
      string name = DateTime.Now.Day + "_" + DateTime.Now.Month + "_" + DateTime.Now.Year + ".log";
      string text = "";
      string text2 = mInstallPath;
      if (text2 == "")
      {
        text2 = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      }
      text2 = Path.Combine(text2, "ActionExecLogs");
      if (!Directory.Exists(text2))
      {
        Directory.CreateDirectory(text2);
      }
      text2 = Path.Combine(text2, name);
      MqUtilsNET.MqEventLog.LogInformation("Logging to file:" + name);
      if (File.Exists(text2))
      {
        StreamReader streamReader = new StreamReader(text2);
        text = streamReader.ReadToEnd();
        streamReader.Close();
      }
      // The whole file is read and rewritten for each entry, so the cost grows with the size of
      // the day's log.
      text = text + Environment.NewLine + DateTime.Now + "   -   " + msg;
      File.WriteAllText(text2, text);
    }
  }
}
