/*
 * Builds a status snapshot for each registered agent by combining its registration with license
 * data and a live connection probe. QueryStates copies the registry's list, then for each
 * registration looks up the license and opens a runner channel through the client factory. Both
 * lookups are keyed by the ID that SubjectFactory.GetAgentId returns. Agents are probed one after
 * another, so a slow agent delays the whole result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting.Runner;

namespace QuaveRen.Server.Controller.Execution
{
    internal sealed class AgentStateProvider : IAgentStateProvider
    {
        private readonly IAgentRegistry _agentRegistry;
        private readonly ILicenseManager _licenseManager;
        private readonly AgentClientFactory<MetadataResolver> _factory;

        internal AgentStateProvider(IAgentRegistry agentRegistry, ILicenseManager licenseManager, AgentClientFactory<MetadataResolver> factory)
        {
            if (agentRegistry == null)
                throw new ArgumentNullException("agentRegistry");
            if (licenseManager == null)
                throw new ArgumentNullException("licenseManager");
            if (factory == null)
                throw new ArgumentNullException("factory");

            _agentRegistry = agentRegistry;
            _licenseManager = licenseManager;
            _factory = factory;
        }

        /// <summary>
        /// Only QueryStates is supported by this provider.
        /// </summary>
        public IEnumerable<IAgentRegistration> QueryRegistrations()
        {
            throw new NotSupportedException();
        }

        public IEnumerable<AgentState> QueryStates()
        {
            // ToArray runs inside the registry lock, so the probing below works on a copy.
            var registrations = _agentRegistry.Query(x => x.ToArray());
            return registrations.Select(ResolveAgentState).ToArray();
        }

        private AgentState ResolveAgentState(AgentRegistration registration)
        {
            AgentState state = new AgentState(registration.Id, registration.Status);
            Guid agentId = SubjectFactory.GetAgentId(registration);
            LicenseInfo license = _licenseManager.GetLicenseInfo(agentId);
            // Without a license the status is Invalid and no ProductKey entry is added.
            LicenseStatus status = license != null ? license.Status : LicenseStatus.Invalid;
            // AgentState values are strings, so the license status is stored by its enum name and
            // the connection as Connected or NotConnected.
            state["AgentVersion"] = registration.AgentVersion;
            state["AgentHost"] = registration.AgentHost;
            state["LicenseStatus"] = Convert.ToString(status);
            state["ConnectionStatus"] = CheckConnection(agentId) ? "Connected" : "NotConnected";
            if (license != null)
                state["ProductKey"] = license.SerialKey;
            return state;
        }

        /// <summary>
        /// Any exception while creating, calling or disposing the channel counts as not connected.
        /// A new channel is opened and disposed for each probe.
        /// </summary>
        private bool CheckConnection(Guid agentId)
        {
            try
            {
                using (var runner = _factory.Create<IRunnerServiceChannel>(agentId))
                {
                    runner.CheckConnection();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
