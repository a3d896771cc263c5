/*
 * Returns as plain text the security token that SecurityToken.Get produces for the current
 * request.
 */
using MqCenCore;
using System;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class TokenCreatorController : Controller
    {
        public string Index()
        {
            return SecurityToken.Get(Request);
        }
    }
}
