// Stand-in for Google.Apis.Auth.Mvc's AuthorizationCodeActionFilter: fills an action's
// AuthorizationCodeResponseUrl argument from the request's query (code, error, state, ...).
using System.Linq;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Responses;

namespace Google.Apis.Auth.OAuth2.Mvc.Filters
{
    public class AuthorizationCodeActionFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            foreach (var parameter in filterContext.ActionDescriptor.GetParameters().Where(p => p.ParameterType == typeof(AuthorizationCodeResponseUrl)))
            {
                var query = filterContext.HttpContext.Request.QueryString;
                filterContext.ActionParameters[parameter.ParameterName] = new AuthorizationCodeResponseUrl(query.AllKeys.Where(k => k != null).ToDictionary(k => k, k => query[k]));
            }
        }
    }
}
