/*
 * Resolves a view's localized resource script by redirecting to it rather than serving it: the
 * default culture edition setting is read from GlobalVariables, reduced to a culture by
 * Localization.ExtractCulture and combined into a path under /connect. Errors are logged and
 * answered with empty content.
 */
using System;

using System.Web;
using System.Web.Mvc;

using MqUtilsNET;
using MqCenCore;
using ServiceCensusCore.RequestResponseEntities;

namespace ServiceCensusCore.Controllers
{
    /// <summary> ViewUIController - Handles the view UI resources</summary>
    public class ViewUIController : Controller
    {
        //=== Controller Methods ==================================

        /// <summary> 
        /// (http method get) GetResources
        /// <para>Get SmartLists Resource file</para>
        /// view parameter is passed along in the querystring 
        /// </summary>
        [HttpGet]
        public ActionResult GetResources(string view)
        {
            try
            {
                MqEventLog.LogInformation("ViewUIController.GetResources, View:" + view);
                string localization = GlobalVariables.Get(ConfigurationItemManager.Setting.DefaultCultureEditionCode.ToString());
                localization = Localization.ExtractCulture(localization);
                // The culture appears twice, once as a folder under the view's localization
                // directory and once inside the file name Resourcesv.<culture>.js.
                return Redirect(URI.Combine("/connect", view, "localization", localization, "Resourcesv." + localization + ".js"));
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return Content("");
            }
        }
    }

}
