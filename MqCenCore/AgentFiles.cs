using MqUtilsNET;
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace MqCenCore
{
    /// <summary>
    /// The files the product's discovery agents exchange with the server: one folder per agent
    /// (its HTTPID) and file ID under the clients folder. A clients folder given with a drive
    /// letter on a machine without drives is that path under the installation folder.
    /// </summary>
    public class VecDiscoveryClientFileMgr
    {
        private static readonly Regex SafeName = new Regex(@"^[A-Za-z0-9_.-]+$");
        private readonly string _clientsFolder;

        public VecDiscoveryClientFileMgr(string clientsFolder)
        {
            Match drive = Regex.Match(clientsFolder, @"^[A-Za-z]:[\\/]*(.*)$");
            _clientsFolder = drive.Success && Path.DirectorySeparatorChar == '/'
                ? Path.Combine(VIZORInstallationPaths.InstallationFolder(), drive.Groups[1].Value.Replace('\\', '/'))
                : clientsFolder;
        }

        /// <summary>The agent's folder for the file ID, made when missing ("" for a name that is not a plain name).</summary>
        public string GetValidAgentOAPath(string httpID, string fileID)
        {
            if (!IsSafe(httpID) || !IsSafe(fileID))
            {
                MqEventLog.LogWarning("VecDiscoveryClientFileMgr, refused agent " + httpID + ", file ID " + fileID);
                return "";
            }
            string folder = Path.Combine(_clientsFolder, httpID, fileID);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The path of a file the agent's folder holds ("" when it is not there).</summary>
        public string GetAgentOAFilePath(string httpID, string fileName, string fileID)
        {
            if (!IsSafe(httpID) || !IsSafe(fileID) || !IsSafe(fileName))
            {
                return "";
            }
            string path = Path.Combine(_clientsFolder, httpID, fileID, fileName);
            return File.Exists(path) ? path : "";
        }

        private static bool IsSafe(string name)
        {
            return !string.IsNullOrEmpty(name) && SafeName.IsMatch(name) && name.Trim('.').Length > 0;
        }
    }

    public static class HTTPFileUpload
    {
        /// <summary>
        /// Saves the request's first posted file, or else its body, as fileName (its name part
        /// only) in the folder, which is made when missing.
        /// </summary>
        public static void SaveToFile(HttpRequestBase request, string fileName, string folder)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, Path.GetFileName(fileName));
            if (request.Files.Count > 0)
            {
                request.Files[0].SaveAs(path);
                return;
            }
            using (FileStream file = File.Create(path))
            {
                request.InputStream.CopyTo(file);
            }
        }
    }
}
