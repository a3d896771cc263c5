/*
 * Serves the app's small HTTP endpoints and moves agent files in and out of server folders. The
 * root URL redirects to the logon page, and other GET actions return logon settings as JSON, the
 * culture code, a health check and a cache-clear header. GET SyncAgentFile streams a stored agent
 * file and may delete it; POST SyncAgentFile picks a target folder from either the agent's HTTPID
 * or the external imports folder plus ImpID, then saves the upload. Before saving, ShouldSaveFile
 * checks entity lists that LoadEntitiesToSync reads once per controller instance from two settings
 * records. CombineWithinFolder keeps appended folder names inside their base folder, and failures
 * are logged and answered with "Invalid request".
 */
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System.Collections.Generic;
using System.IO;
using System.Web.Mvc;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    public class AppController : Controller
    {
        #region Load Entities to Synch Information
        /// <summary>
        /// Chooses how GET SyncAgentFile treats a request: Mode is parsed as an int, and only the
        /// value 2 leads to a download.
        /// </summary>
        private enum AgentRequestMode
        {
            HTTP_Push = 1,              //Default.
            HTTP_Get = 2,
        }
        
        /// <summary>
        /// Null until first read; LoadEntitiesToSync fills this list and the SCCM list in one pass,
        /// so the first read of either property loads both. If loading leaves it null, the next
        /// read calls the loader again.
        /// </summary>
        private List<int> _entitiesToSyncVecDisco = null;
        private List<int> EntitiesToSyncVecDisco
        {
            get
            {
                if(_entitiesToSyncVecDisco == null)
                {
                    LoadEntitiesToSync();
                }

                return _entitiesToSyncVecDisco;
            }
        }

        private List<int> _entitiesToSyncSCCM = null;
        private List<int> EntitiesToSyncSCCM
        {
            get
            {
                if (_entitiesToSyncSCCM == null)
                {
                    LoadEntitiesToSync();
                }

                return _entitiesToSyncSCCM;
            }
        }
        #endregion
        /// <summary>
        /// Sends visitors of the controller's root to the logon page.
        /// </summary>
        public RedirectResult Index()
        {
            return Redirect("/connect/logon.asp");
        }

        [System.Web.Mvc.HttpGet]
        public ActionResult LogonPageInfo()
        {
            // Returned even when reading a setting throws, so the client gets whatever fields were
            // set before the failure.
            LogonPageResponse logonPageResponse = new LogonPageResponse();

            try
            {
                logonPageResponse.GoogleClientID = MqUtilsNET.GlobalVariables.Get("GoogleClientID");
                // The GetL result is sent as its string form rather than as a JSON boolean.
                logonPageResponse.MSAzureAuthEnabled = MqUtilsNET.GlobalVariables.GetL(MqCenCore.ConfigurationItemManager.Setting.MsAuthEnabled.ToString()).ToString();

            }
            catch (System.Exception error)
            {
                MqEventLog.LogError(error);
            }

            return Json(logonPageResponse, JsonRequestBehavior.AllowGet);
        }

        [HttpGet]
        public ActionResult GetCulture()
        {
            string localelanguage = MqUtilsNET.GlobalVariables.Get(MqCenCore.ConfigurationItemManager.Setting.DefaultCultureEditionCode.ToString());
            // An empty or missing setting falls back to the US English culture code built with an
            // empty edition part.
            if(string.IsNullOrEmpty(localelanguage))
            {
                // if its undefined then set it to default
                localelanguage = MqCenCore.Localization.BuildCultureEditionCode(MqCenCore.LocalizedLanguage.English_United_States, "");
            }
            return Content(localelanguage);
        }


        [System.Web.Mvc.HttpGet]
        public ActionResult SyncAgentFile(string HTTPID, string FN, string ID, string Mode, string KF, string SF)
        {
            // Every path that does not end in a file stream, such as a non-download mode, an empty
            // path or an exception, answers with this text.
            ActionResult ret = Content("Invalid request");

            try
            {
                // Only the exact value "1" keeps the file; any other value, or no KF at all,
                // deletes it after reading.
                bool keepTheFile = KF == "1";

                int requestMode;
                // A missing or non-numeric Mode counts as push, which skips the download branch
                // and returns "Invalid request". For example, Mode="2" with KF="0" reads the file,
                // deletes it and streams the copy.
                if(!int.TryParse(Mode, out requestMode))
                {
                    requestMode = (int)AgentRequestMode.HTTP_Push;
                }
                VecDiscoveryClientFileMgr clientFileMgr = new VecDiscoveryClientFileMgr("C:\\Vector Data\\Client Data");

                if (requestMode == (int)AgentRequestMode.HTTP_Get)
                {
                    MqEventLog.LogInformation("Downloading File " + FN + " from client " + HTTPID,
                                MqEventLog.EventLogLevel.HighlightedMessage);

                    string path = clientFileMgr.GetAgentOAFilePath(HTTPID, FN, ID);
                    
                    if (!string.IsNullOrEmpty(path))
                    {
                        //Changes made for Discovery 2.0 in order to delete agent's file 

                        MemoryStream memoryStream = new MemoryStream();
                        // The whole file is copied into memory so its handle is closed before the
                        // delete below and the response does not keep the file open.
                        using (FileStream fileStream = System.IO.File.OpenRead(path))
                        {
                            fileStream.CopyTo(memoryStream);
                            // Rewinds the copy so FileStreamResult sends it from the first byte.
                            memoryStream.Position = 0;
                            fileStream.Close();
                        }
                        
                        if(!keepTheFile)
                        {
                            // A failed delete is only logged; the client still receives the copy
                            // already in memory.
                            try
                            {
                                //Remove when it has been accessed.
                                System.IO.File.Delete(path);
                                MqEventLog.LogInformation("File " + path + 
                                    " was deleted as requested.",
                                    MqEventLog.EventLogLevel.HighlightedMessage);
                            }
                            catch (System.Exception error)
                            {
                                MqEventLog.LogError(error);
                            }
                        }

                        // Always labelled text/plain, whatever the file holds.
                        ret = new FileStreamResult(memoryStream, "text/plain");
                    }
                }
            }
            catch (System.Exception error)
            {
                MqEventLog.LogError(error);
            }

            return ret;
        }
        
        [System.Web.Mvc.HttpPost]
        public ActionResult SyncAgentFile()
        {
            // Any request that gets through the try block answers "True", even when ShouldSaveFile
            // refuses the file or no path was found; only exceptions produce "Invalid request".
            ActionResult ret = Content("Invalid request");

            try
            {
                //Parameter Section
                string HTTPID = MqCenUtils.IfNull(Request.QueryString.Get("HTTPID"));      //ID from the agent, used for folder name in tunnel server
                string FN = MqCenUtils.IfNull(Request.QueryString.Get("FN"));              //Filename. OA File NAME. To name the file when it arrives
                string ID = MqCenUtils.IfNull(Request.QueryString.Get("ID"));              //OAFile ID from BRAVOVIO Cloud
                string SF = MqCenUtils.IfNull(Request.QueryString.Get("SF"));              //Subfolder to save the file into

                MqEventLog.LogInformation("Request:" + Request.QueryString.ToString(),
                   MqEventLog.EventLogLevel.ToLogFileOnly);

                //End of Parameter Section

                string uploadTargetPath = "";
                string mainFolder = "";
                

                // Without an HTTPID the upload goes to the external imports folder, and ImpID
                // becomes both the subfolder and the name ShouldSaveFile checks. With an HTTPID,
                // mainFolder stays empty, so ShouldSaveFile returns true.
                if (string.IsNullOrEmpty(HTTPID))
                {
                    uploadTargetPath = VIZORInstallationPaths.ExternalImportsFolder();
                    mainFolder = MqCenUtils.IfNull(Request.QueryString.Get("ImpID"));

                    if (!string.IsNullOrEmpty(mainFolder))
                    {
                        // Throws if ImpID would lead outside the imports folder; the catch then
                        // turns the request into "Invalid request".
                        uploadTargetPath = CombineWithinFolder(uploadTargetPath, mainFolder);
                    }
                }
                else
                {
                    VecDiscoveryClientFileMgr clientFileMgr = new VecDiscoveryClientFileMgr("C:\\Vector Data\\Client Data");
                    uploadTargetPath = clientFileMgr.GetValidAgentOAPath(HTTPID, ID);
                }

                if (ShouldSaveFile(FN, mainFolder))
                {
                    MqEventLog.LogInformation("uploadTargetPath:" + uploadTargetPath,
                        MqEventLog.EventLogLevel.HighlightedMessage);

                    //Save the file into the target folder
                    if (!string.IsNullOrEmpty(uploadTargetPath))
                    {
                        if (!string.IsNullOrEmpty(SF))  //Subfolder to upload the file to
                        {
                            //Add the subfolder to the path
                            SF = SF.Trim(System.IO.Path.DirectorySeparatorChar);    //Remove any slashes so there aren't duplicates
                            uploadTargetPath = CombineWithinFolder(uploadTargetPath, SF);
                        }

                        HTTPFileUpload.SaveToFile(Request, FN, uploadTargetPath);
                    }
                }

                ret = Content(true.ToString());
            }
            catch (System.Exception error)
            {
                MqEventLog.LogError(error);
            }

            return ret;
        }


        /// <summary>
        /// Combines a folder with a relative path, requiring the result to stay inside that folder
        /// </summary>
        private static string CombineWithinFolder(string baseFolder, string relativePath)
        {
            // The unnormalized combination is returned, while the normalized forms are used only
            // for the containment test.
            string combined = Path.Combine(baseFolder, relativePath);
            // An empty base folder is treated as the current directory. A trailing separator is
            // added to both sides so that "C:\Imports2\" does not count as inside "C:\Imports\".
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string combinedFull = Path.GetFullPath(combined)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            // The comparison ignores case. For example, base "C:\Imports" with "..\Other" becomes
            // "C:\Other\", which fails the test and throws; "." gives the base itself and passes.
            if (!combinedFull.StartsWith(baseFull, System.StringComparison.OrdinalIgnoreCase))
            {
                throw new System.InvalidOperationException("The path '" + relativePath + "' is not inside the folder '" + baseFolder + "'.");
            }

            return combined;
        }

        /// <summary>
        /// Will check if the file to be saved will be synch based on the current entities to sync of the current file
        /// </summary>
        /// <param name="fileName">File to save Public Name</param>
        /// <param name="mainFolder">Foldername to check</param>
        /// <returns>True or False if the file should be saved</returns>
        private bool ShouldSaveFile(string fileName, string mainFolder)
        {
            // The default is to save, so any folder name not matched exactly below is saved.
            bool ret = true;
            string message = "";

            // Contains ignores case when choosing a block, but the switch cases match exactly, so
            // "Assets - sccm Laptops" keeps the default true. "Assets - SCCM Laptops" is saved
            // only if the SCCM list holds SCCM_Laptop.
            if(!string.IsNullOrEmpty(mainFolder) && mainFolder.ToLower().Contains("sccm"))
            {
                switch (mainFolder)
                {
                    case "Assets - SCCM Desktops":
                        ret = EntitiesToSyncSCCM.Contains((int)DtsEntitiesToSynchronize.SCCM_Desktop);
                        break;
                    case "Assets - SCCM Laptops":
                        ret = EntitiesToSyncSCCM.Contains((int)DtsEntitiesToSynchronize.SCCM_Laptop);
                        break;
                    case "Assets - SCCM Monitors":
                        ret = EntitiesToSyncSCCM.Contains((int)DtsEntitiesToSynchronize.SCCM_Monitor);
                        break;
                    case "Assets - SCCM Printers":
                        ret = EntitiesToSyncSCCM.Contains((int)DtsEntitiesToSynchronize.SCCM_Printer);
                        break;
                    case "Assets - SCCM Servers":
                        ret = EntitiesToSyncSCCM.Contains((int)DtsEntitiesToSynchronize.SCCM_Server);
                        break;
                    case "Installations - SCCM":
                    case "Software Catalog - SCCM":
                        // Installation and catalog folders both depend on the AppGal entity.
                        ret = EntitiesToSyncSCCM.Contains((int)DtsEntitiesToSynchronize.AppGal);
                        break;
                }
            }

            // Runs after the SCCM block, so a name matching both blocks takes the result from this
            // one.
            if (mainFolder.ToLower().Contains("vam"))
            {
                switch (mainFolder)
                {
                    case "Assets - VAM Desktops":
                        ret = EntitiesToSyncVecDisco.Contains((int)DtsEntitiesToSynchronize.VectorDiscovery_Desktop);
                        break;
                    case "Assets - VAM Servers":
                        ret = EntitiesToSyncVecDisco.Contains((int)DtsEntitiesToSynchronize.VectorDiscovery_Server);
                        break;
                    case "Assets - SNMP Devices":
                        ret = EntitiesToSyncVecDisco.Contains((int)DtsEntitiesToSynchronize.VectorDiscovery_NetworkAppliance);
                        break;
                    case "Installations - VAM":
                    case "Software Catalog - VAM":
                        ret = EntitiesToSyncVecDisco.Contains((int)DtsEntitiesToSynchronize.AppGal);
                        break;
                }
            }

            message = "Will the File: " + fileName + " in main folder: " + mainFolder + " be saved? " + ret.ToString();
            MqEventLog.LogInformation(message,
                    MqEventLog.EventLogLevel.ToLogFileOnly);


            return ret;
        }

        /// <summary>
        /// Opens a trusted session with the service logon info, then reads the
        /// EntitiesToSynchronize multi-choice field from the VectorDiscoverySettings and
        /// SCCMSettings records. The same field definition decodes both values into ID lists. If
        /// the session does not open, both lists stay null.
        /// </summary>
        private void LoadEntitiesToSync()
        {
            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode))
                {
                    VNProject proj = session.Projects.Get(VNProject.ProjTemplate.ServiceCensus);
                    DtsRecord rec = proj.Records.GetRecord((int)MqCenCore.ConfigurationItem.DtsRecords.VectorDiscoverySettings, false);
                    Field fld = proj.Fields.GetField(MqCenCore.ConfigurationItem.DtsFields.EntitiesToSynchronize);

                    _entitiesToSyncVecDisco = rec.GetFieldValueMC(MqCenCore.ConfigurationItem.DtsFields.EntitiesToSynchronize).ValueIDs(fld);
                    
                    rec = proj.Records.GetRecord((int)MqCenCore.ConfigurationItem.DtsRecords.SCCMSettings, false);
                    _entitiesToSyncSCCM = rec.GetFieldValueMC(MqCenCore.ConfigurationItem.DtsFields.EntitiesToSynchronize).ValueIDs(fld);
                }

                // Runs whether or not the session opened, but an exception in the lines above
                // skips it.
                session.CloseSession();

            }
            catch (System.Exception error)
            {
                MqEventLog.LogError(error);
            }
        }

        [System.Web.Mvc.HttpGet]
        public ActionResult HealthCheck()
        {
            ActionResult ret;

            // Passes when the LicConStr setting is non-empty; no connection is attempted.
            string connectionString = MqUtilsNET.GlobalVariables.Get("LicConStr");
            if (!string.IsNullOrEmpty(connectionString))
            {
                ret = Content("BRAVOVIO Health Check Passed.");
            }
            else
            {
                ret = Content("BRAVOVIO Health Check Failed - connection invalid.");
            }

            return ret;
        }


        [System.Web.Mvc.HttpGet]
        public ActionResult ClearCache()
        {            
            // Clear-Site-Data asks the browser to drop its cached data for this site.
            Response.Headers.Add("Clear-Site-Data", "cache");

            return Content("Cache cleared");
        }
    }
}
