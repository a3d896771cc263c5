/*
 * Sets up Web API routing with attribute routes and then an api/{controller}/{action}/{id} route.
 * It also removes the XML formatter, so responses are negotiated among the remaining formatters,
 * such as JSON.
 */
using System.Web.Http;
using System.Net.Http.Formatting;

namespace ServiceCensusCore
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API configuration and services
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "ControllersApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            config.Formatters.Remove(config.Formatters.XmlFormatter);
        }
    }
}
