/*
 * Reports which features the current web session user has. IsEnabled returns "True" or "False" as
 * text, and it checks only IDs that convert to a positive number. GetAll loads the user's groups,
 * loads the features for those groups and returns each feature ID once as JSON.
 */
using MqCenCore;
using MqUtilsNET;
using System.Collections.Generic;
using System.Web.Mvc;
using CyneZo;

namespace ServiceCensusCore.Controllers
{
    public class FeaturesController : Controller
    {
        [HttpGet]
        public string IsEnabled(string id)
        {
            bool ret = false;
            MqCensusSessionCore session = WebSessionProxy.Get(Request);
            int featureID = MqCenUtils.IfNullL(id);
            if (featureID > 0)
            {
                // A zero or negative converted ID skips this check and returns "False".
                ret = session.Features.Exists((GroupFeature.Features)featureID);
            }
            return ret.ToString();
        }

        [HttpGet]
        public string GetAll()
        {
            List<RequestEntities.Feature> ret = new List<RequestEntities.Feature>();

            MqCensusSessionCore session = WebSessionProxy.Get(Request);

            FeatureCollection features = new FeatureCollection(session);

            UserGroupCollection userGroups = new UserGroupCollection(session);
            userGroups.Load(session.GetUserID());

            features.Load(userGroups);

            foreach (MqCenCore.Feature fc in features)
            {
                RequestEntities.Feature item = new RequestEntities.Feature();

                item.ID = (int)fc.ID;
                item.Name = fc.Name;

                // More than one group can grant the same feature, so only the first entry for each
                // ID is kept, along with its name.
                if (!ret.Exists(x => x.ID == item.ID))
                {
                    ret.Add(item);
                }
            }

            return VNString.JSON_Serialize(ret);
        }
    }
}
