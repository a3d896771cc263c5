namespace DorroTor
{
    using MqCenCore;

    public partial class MAPIClient
    {
        // Dates in an Items.Restrict condition, as Outlook reads them in any locale.
        private const string RESTRICT_DATE_FORMAT = "MM/dd/yyyy hh:mm tt";
        /// <summary>The mail integration's project: its data-files folder and its UID table.</summary>
        private VNProject _project;
    }
}
