namespace MqUtilsNET
{
    public static class CenUtilsNETConstants
    {
        /// <summary>The UIDs of the mails already processed by a mail integration.</summary>
        public const string TBL_MAIL_INTEGRATION_UIDLS = "tblMailIntegrationUIDLs";
        public const string FLD_UID = "UID";
        /// <summary>MAX_PATH of Windows.</summary>
        public const int PATH_MAX_CHARACTER_LIMIT = 260;
        public const string DATETIME_OUTPUT_FORMAT = "yyyy-MM-dd HH:mm:ss";
        /// <summary>Registry key (under HKLM) of the installation's server settings.</summary>
        internal const string SERVER_REGISTRYKEY = "SOFTWARE\\PelsaVik\\CensusWeb\\Server\\1.0\\";
    }
}
