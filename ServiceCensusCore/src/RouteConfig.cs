/*
 * Registers the MVC routes at startup. Routing tries routes in the order they are registered and
 * uses the first match, so routes with fixed prefixes must stay ahead of the general patterns.
 * Attribute routes come first, followed by prefixed routes for the dispatcher, icon, core, UI,
 * list, session, configuration, query, rules and booking controllers. When the application's
 * virtual path ends in "GSuite", an extra route to the GSuite controller is added, and the default
 * controller/action/id route comes last.
 */
using MqUtilsNET;
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using CyneZo;

namespace ServiceCensusCore
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            // Ignore WebResource.axd calls by using the following wildcard pattern expression: 
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // The [Route] attributes of the controllers (Resources/...).
            routes.MapMvcAttributeRoutes();

            //Ignore the base route ("")
            routes.IgnoreRoute("");
            // Every segment here is optional, so "vz" alone goes to URLDispatcher.Index with no
            // project.
            routes.MapRoute(
                "vz",
                "vz/{project}/{view}/{id}/{query}",  // URL with parameters
                   new
                   {
                       controller = "URLDispatcher",
                       action = "Index",
                       project = UrlParameter.Optional,  // Parameter defaults
                       view = UrlParameter.Optional,
                       query = UrlParameter.Optional,
                       id = UrlParameter.Optional
                   }
            );
            // This route has no default action, so the username and action segments must both be
            // in the URL.
            routes.MapRoute(
                "vz-vd",
                     "vzvd/{username}/{action}/",  // URL with parameters
                     new
                     {
                         controller = "URLDispatcher"
                     }
            );
            //Dispatches View Icon requests
            routes.MapRoute(
                "ViewIcon",
                     "{project}/ViewIcon/{id}",  // URL with parameters
                     new
                     {
                         controller = "ViewIcon",
                         action = "GetImage"
                     }
            );
            // The icon routes start with a project segment, not a fixed prefix. They must sit
            // ahead of the default route, which would otherwise read the project as a controller
            // name.
            routes.MapRoute(
                "ViewIconNoCache",
                     "{project}/ViewIconNoCache/{id}",  // URL with parameters
                     new
                     {
                         controller = "ViewIcon",
                         action = "GetImageNoCache"
                     }
            );
            // Without an id, the icon path goes to GetStaticImage; with an id it matches the
            // ViewIcon route above.
            routes.MapRoute(
                "ViewIcon-NoID",
                     "{project}/ViewIcon",  // URL with parameters
                     new
                     {
                         controller = "ViewIcon",
                         action = "GetStaticImage"
                     }
            );
            routes.MapRoute(
                "ViewIcon-Actions",
                     "{project}/GetIconRecs",  // URL with parameters
                     new
                     {
                         controller = "ViewIcon",
                         action = "GetIconRecs"
                     }
            );

            routes.MapRoute(
                "ViewIcon-Update",
                     "{project}/UpdateViewIcon/{id}",  // URL with parameters
                     new
                     {
                         controller = "ViewIcon",
                         action = "Update"
                     }
            );

            // id has no default, so this route matches only URLs that give project, action and id.
            routes.MapRoute(
               "vz-core",
               "vzc/{project}/{action}/{id}",  // URL with parameters
               new
               {
                   controller = "ServiceCore",
                   action = UrlParameter.Optional  // Parameter defaults
               }
           );
            routes.MapRoute(
                "vz-ui",
                "vzui/{view}/{action}/",  // URL with parameters
                new
                {
                    controller = "ViewUI"
                }
            );
            // The default action "action" applies only when the URL leaves out the action segment,
            // in which case the action named "action" is called. The same holds for the routes
            // below that use this default.
            routes.MapRoute(
                "vzuilist",
                "vzuilist/{project}/{action}/",  // URL with parameters
                new
                {
                    controller = "UIList",
                    action = "action"
                }
            );
            // The session ID segment is required and is passed to UpdateSessionStatus through its
            // sessionID parameter.
            routes.MapRoute(
                "UpdateSessionStatus",
                "UpdateSessionStatus/{sessionID}",  // URL with parameters
                new
                {
                    controller = "Logon",
                    action = "UpdateSessionStatus"
                }
            );
            // id has no default, so both segments must be present, and the action default is never
            // used.
            routes.MapRoute(
                "vzconfig",
                "vzconfig/{action}/{id}",  // URL with parameters
                new
                {
                    controller = "Configuration",
                    action = "action"
                }
            );
            // Only id is optional here, so vzqry/{project}/{action} also matches.
            routes.MapRoute(
                "vzqry",
                "vzqry/{project}/{action}/{id}",  // URL with parameters
                new
                {
                    controller = "Query",
                    action = "action",
                    id = UrlParameter.Optional
                }
            );
            // Here the action comes before the project, unlike the vzqry route.
            routes.MapRoute(
                "brls",
                "brls/{action}/{project}/{id}",  // URL with parameters
                new
                {
                    controller = "RulesActions",
                    action = "action"
                }
            );
            routes.MapRoute(
                "booking",
                "booking/{action}/{project}/{id}",  // URL with parameters
                new
                {
                    controller = "Booking",
                    action = "action"
                });
            // The test is case-sensitive against the application's virtual root. Inside such an
            // app, every one- or two-segment URL that the routes above do not claim goes to the
            // GSuite controller. Default is then reached only by three-segment URLs.
            if (HttpRuntime.AppDomainAppVirtualPath.EndsWith("GSuite")) {
                MqEventLog.LogInformation("Adding special route for GSuite since App path:" + HttpRuntime.AppDomainAppVirtualPath);
                routes.MapRoute(
                    "gsuite",
                    "{action}/{id}",  // URL with parameters
                    new
                    {
                        controller = "GSuite",
                        action = "action",  // Parameter defaults
                        id = UrlParameter.Optional
                    }
                );
            }

            // All three segments have defaults, so shorter URLs resolve here too. The empty path
            // is ignored above and never reaches this route.
            routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}",  // URL with parameters
                new
                {
                    controller = "App",
                    action = "Index",
                    id = UrlParameter.Optional  // Parameter defaults
                }
            );

        }
    }
}
