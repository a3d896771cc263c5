using System;
using System.Web.UI;
using MqCenCore;

namespace MqDashBoard
{
    /// <summary>
    /// Base class for dashboard widget controls, carrying the widget's title, IDs and query
    /// settings as strings.
    /// </summary>
    public class WidgetUserControl : UserControl
    {
        public string WidgetTitle { get; set; }
        public string WidgetSubTitle { get; set; }
        public string WidgetID { get; set; }
        public string WidgetQueryID { get; set; }
        public string WidgetSecondaryQueryID { get; set; }
        public string WidgetFieldID { get; set; }
        public string WidgetViewID { get; set; }


        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
            // After the base unload runs, a new MqCensusSessionCore is created just to call
            // CloseAllConnections.
            new MqCensusSessionCore().CloseAllConnections();
        }
    }
}
