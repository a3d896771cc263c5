using Microsoft.Win32;
using System;
using System.IO;

namespace MqUtilsNET
{
    /// <summary>
    /// Folders of the installation. The root is the registry value InstallFolder of the server
    /// key, or the folder of the running program when the registry has none.
    /// </summary>
    public static class VIZORInstallationPaths
    {
        private const string INSTALL_FOLDER_VALUE = "InstallFolder";

        public static string InstallationFolder()
        {
            try
            {
                using (var regKey = Registry.LocalMachine.OpenSubKey(CenUtilsNETConstants.SERVER_REGISTRYKEY, false))
                {
                    string folder = regKey?.GetValue(INSTALL_FOLDER_VALUE) as string;
                    if (!string.IsNullOrEmpty(folder))
                    {
                        return folder;
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>Files that outside systems drop for import.</summary>
        public static string ExternalImportsFolder()
        {
            return Path.Combine(InstallationFolder(), "ExternalImports");
        }

        /// <summary>The data export connectors and their output.</summary>
        public static string DataExportFolder()
        {
            return Path.Combine(InstallationFolder(), "DataExport");
        }

        public static string WebTemplatesFolder()
        {
            return Path.Combine(InstallationFolder(), "WebTemplates");
        }
    }
}
