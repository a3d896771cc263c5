/*
 * Keeps one process-wide list of Google flow metadata, looked up by integration record ID.
 * GetFlowData returns the stored entry for an ID, or builds one from the given client ID and
 * secret and stores it. ClearFlowData drops the entry, so the next GetFlowData call for that ID
 * builds a fresh one.
 */
using Google.Apis.Json;
using Google.Apis.Util;
using MqUtilsNET;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace ServiceCensusCore {
    public static class AuthResources {
        public const string QUERY_STRING_REENTRANCE = "reent=1&";
        public static List<AppFlowMetadata> GoogleAppFlowMetadataList { get; set; }

        /// <summary>
        /// When an entry for the ID already exists, gClientID and secretKey are ignored. Changed
        /// credentials therefore take effect only after ClearFlowData for that ID.
        /// </summary>
        public static AppFlowMetadata GetFlowData(int integrationRecID, string gClientID, string secretKey) {
            AppFlowMetadata ret = null;
            // The list is created on first use, so a list that is null is treated as empty.
            if (GoogleAppFlowMetadataList == null) {
                GoogleAppFlowMetadataList = new List<AppFlowMetadata>();
            }
            ret = GoogleAppFlowMetadataList.FirstOrDefault(x => x.VZIntegrationRecID == integrationRecID);
            if (ret == null) {
                ret = new AppFlowMetadata(gClientID, secretKey, integrationRecID);
                GoogleAppFlowMetadataList.Add(ret);
            }

            return ret;
        }

        /// <summary>
        /// Does nothing when the list is null or has no entry for the ID.
        /// </summary>
        public static void ClearFlowData(int integrationRecID) {
            if (GoogleAppFlowMetadataList != null) {
                AppFlowMetadata ret = GoogleAppFlowMetadataList.FirstOrDefault(x => x.VZIntegrationRecID == integrationRecID);
                if (ret != null) {
                    GoogleAppFlowMetadataList.Remove(ret);
                    ret = null;
                }
            }
        }
    }
}
