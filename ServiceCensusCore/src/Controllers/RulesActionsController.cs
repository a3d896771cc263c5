/*
 * Runs the actions of one business rule against one record on a GET request, so it can be
 * triggered from a browser. The project comes from the rule details in the request, a MqRule is
 * built for that project's session and given the rule ID, and its actions run on the record ID.
 * The reply is always the text "1"; failures are only written to the event log.
 */
using MqCenCore;
using MqUtilsNET;
using ServiceCensusCore.RequestEntities;
using System;
using System.Web.Mvc;

namespace ServiceCensusCore.Controllers
{
    public class RulesActionsController : Controller
    {
        // GET: RulesActions
        public ActionResult Index()
        {
            return View();
        }

        [HttpGet]
        public ActionResult TestActionsOnRecord(BusinessRuleDtsRecord ruleOnDtsRecord)
        {
            // for easier debugging on production (ability to test in browser)

            try
            {
                MqCensusSessionCore session = WebSessionProxy.Get(Request);

                // A null request does nothing and still answers "1".
                if (ruleOnDtsRecord != null)
                {
                    VNProject proj = session.Projects.Get(ruleOnDtsRecord.BusinessRule.ProjectID);
                    if (proj != null)
                    {
                        MqRulesNET.MqRule rule = new MqRulesNET.MqRule(proj.Session, proj);
                        rule.ID = ruleOnDtsRecord.BusinessRule.RuleID;
                        rule.ExecuteActions(ruleOnDtsRecord.DtsRecordID);
                    }
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex);
            }
            // The same content is returned whether the actions ran, were skipped or threw, so the
            // caller cannot tell these apart.
            return Content("1");
        }
    }
}
