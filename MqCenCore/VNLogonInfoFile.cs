using MqUtilsNET;
using System;
using System.Collections.Generic;
using System.IO;

namespace MqCenCore
{
    /// <summary>
    /// The service logon-info file: which user the background programs act as (User) and the
    /// session-info file of the installation they work on (CenSessionFile). Like the session-info
    /// file it holds "name=value" lines.
    /// </summary>
    public class VNLogonInfoFile
    {
        public const string SERVICE_LOGON_INFO_FILE = "ServiceLogonInfo.txt";

        public string User { get; private set; }
        public string CenSessionFile { get; private set; }

        public VNLogonInfoFile(string path)
        {
            var values = ReadValues(path);
            User = Value(values, "User");
            CenSessionFile = Value(values, "CenSessionFile");
        }

        /// <summary>The file in the machine's common application data folder (PelsaVik\Census).</summary>
        public static string GetServiceLogonInfoFile()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelsaVik", "Census", SERVICE_LOGON_INFO_FILE);
        }

        /// <summary>The "name=value" lines of a file; blank lines and lines starting with # are skipped.</summary>
        internal static Dictionary<string, string> ReadValues(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.TrimStart().StartsWith("#"))
                    {
                        values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return values;
        }

        internal static string Value(Dictionary<string, string> values, string name)
        {
            return values.TryGetValue(name, out string value) ? value : "";
        }
    }

    /// <summary>The installation's database settings read from its configuration.</summary>
    public static class Database
    {
        /// <summary>
        /// The key that opens a trusted session: the AuthenticationCode of the session-info file
        /// that the service logon-info file names ("" when there is none, which opens nothing).
        /// </summary>
        public static string AuthenticationCode
        {
            get
            {
                var logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                return VNLogonInfoFile.Value(VNLogonInfoFile.ReadValues(logonInfo.CenSessionFile), "AuthenticationCode");
            }
        }
    }
}
