/*
 * Saves an uploaded client file into its agent's folder under a fixed client data root. The agent
 * folder is found from the computer HTTP ID and the asset ID, and an optional sub-folder is added
 * to it. Both the folder and the final file path must resolve inside the agent folder before
 * HTTPFileUpload writes the request's file there. The method returns true only when that save call
 * finishes; an empty agent folder or any exception gives false, and exceptions are logged.
 */
using System;
using System.IO;
using System.Web;
using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore
{
	public class WebExternalDataGateway
	{
		public bool SaveUploadedFile(DataFileRequest fileRequest, HttpRequestBase httpRequest)
		{
			bool result = false;

			try
			{
				string payload = "";
				VecDiscoveryClientFileMgr clientFileManager = new VecDiscoveryClientFileMgr(@"C:\Vector Data\Client Data");
				payload = "Client is uploading the file " + fileRequest.FileName + "\nto the server. Client HTTPID: " + fileRequest.ComputerHTTPID;
				
				// An empty result means there is no valid agent folder, and the method then
				// returns false without logging anything.
				string saveFolder = clientFileManager.GetValidAgentOAPath(fileRequest.ComputerHTTPID, fileRequest.AssetID);
				
				if (!String.IsNullOrEmpty(saveFolder))
				{
					string agentFolder = saveFolder;

					if (!String.IsNullOrEmpty(fileRequest.SubFolder))
					{
						// Path.Combine drops the base path when the second part is rooted, so
						// "\sub" would otherwise replace the agent folder. The containment check
						// below catches whatever this trimming misses.
						fileRequest.SubFolder = fileRequest.SubFolder.Trim(new char[] { Path.DirectorySeparatorChar });
						saveFolder = Path.Combine(saveFolder, fileRequest.SubFolder);
					}

					// A null FileName becomes empty, and the target check then tests the folder
					// itself.
					string targetPath = Path.Combine(saveFolder, fileRequest.FileName ?? "");
					// Both paths are normalized first, so ".." segments in SubFolder or FileName
					// that climb out of the agent folder raise this exception, and the catch turns
					// it into a false result.
					if (!IsWithinFolder(agentFolder, saveFolder) || !IsWithinFolder(agentFolder, targetPath))
					{
						throw new ArgumentException("The upload location is outside the agent folder: " + targetPath);
					}
					
					HTTPFileUpload.SaveToFile(httpRequest, fileRequest.FileName, saveFolder);
					result = true;
				}
			}
			catch (Exception e)
			{
				MqEventLog.LogError(e);
			}

			return result;
		}

		/// <summary>
		/// Both paths are normalized with GetFullPath, and exactly one separator is appended before
		/// the prefix test. Because of that, C:\a\bc does not count as inside C:\a\b, while the
		/// folder itself does. Case is ignored. Example: base C:\x\agent and path
		/// C:\x\agent\..\other become C:\x\agent\ and C:\x\other\, so the result is false.
		/// </summary>
		private static bool IsWithinFolder(string baseFolder, string path)
		{
			char[] separators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			string basePath = Path.GetFullPath(baseFolder).TrimEnd(separators) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		private bool ShouldProcessFile(string fileName)
		{
			bool result = true;

			bool needImportSuccess = false;

			return result;
		}

	}
}
