/*
 * Static facade for the agents view. Services are resolved from ServiceFactory on every access.
 * Select turns each agent state into an AgentContract. Activate and Deactivate pass an id string,
 * parsed as a Guid, to the license manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Management
{
    internal static class AgentDataSource
    {
        private static Licensing.ILicenseManager LicenseManager
        {
            get
            {
                return ServiceFactory.Instance.Get<Licensing.ILicenseManager>();
            }
        }

        private static IAgentStateProvider AgentStateProvider
        {
            get
            {
                return ServiceFactory.Instance.Get<IAgentStateProvider>();
            }
        }

        public static ICollection<AgentContract> Select()
        {
            // ToArray runs the query once here, so callers get a fixed snapshot.
            return AgentStateProvider.QueryStates().Select(x => new AgentContract(x)).ToArray();
        }

        public static void Activate(string id)
        {
            // new Guid throws on a null or badly formatted id before the license manager is
            // reached.
            LicenseManager.Activate(new Guid(id));
        }

        public static void Deactivate(string id)
        {
            LicenseManager.Deactivate(new Guid(id));
        }
    }
}
