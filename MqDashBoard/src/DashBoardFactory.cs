/*
 * Chooses the preferences store and the data source for a dashboard from a DashBoardProvider
 * value. The two switches fall back differently. SQL gets XML preferences, since it has no
 * preferences store of its own, and XML gets census data, since it has no data provider of its
 * own.
 */
using System.Web;
using System.Web.UI;
using MqCenCore;

namespace MqDashBoard
{
    public class DashBoardFactory
    {
        public static IDashBoardPreferences CreateDashBoardPreferences(DashBoardProvider dashBoardProvider, MqCensusSessionCore session)
        {
            switch (dashBoardProvider)
            {
                case DashBoardProvider.Census:
                    {
                        return new DashBoardPreferencesCensus(session);
                    }
                case DashBoardProvider.XML:
                    {
                        // XML preferences ignore the session; they work from the current HTTP
                        // request instead.
                        return new DashBoardPreferencesXML();
                    }
                default: return new DashBoardPreferencesXML();
            }
        }

        public static IDashBoardDataProvider CreateDashBoardDataProvider(DashBoardProvider dashBoardProvider, MqCensusSessionCore session)
        {
            switch (dashBoardProvider)
            {
                case DashBoardProvider.Census:
                    {
                        return new DashBoardDataProviderCensus(session);
                    }
                case DashBoardProvider.SQL:
                    {
                        return new DashBoardDataProviderSQL();
                    }
                // XML and any unlisted value fall back to the census provider, which does need the
                // session.
                default: return new DashBoardDataProviderCensus(session);
            }
        }
    }
}
