namespace DashEndpoint
{
    public partial class WidgetLibrary
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Repeater rptLibraryWidgets;
    }
}
