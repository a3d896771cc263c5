/*
 * At startup, MVC areas, the Web API configuration and the routes are registered. When an ASP.NET
 * session ends, every census session that WebSessionProxy holds for it is closed.
 */
using System;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace ServiceCensusCore
{
	public class Global : HttpApplication
	{
		void Application_Start(object sender, EventArgs e)
		{
			// Code that runs on application startup
			AreaRegistration.RegisterAllAreas();
            GlobalConfiguration.Configure(WebApiConfig.Register);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
		}

        /// <summary>
        /// ASP.NET raises this event only with in-process session state, so with other state modes
        /// these sessions are not closed here.
        /// </summary>
        void Session_OnEnd()
        {
            MqCenCore.WebSessionProxy.CloseAll(Session);
        }
    }
}
