/*
 * Tracks agents that register with the server, keeping an in-memory list of registrations that
 * mirrors the Agent rows in the data source and is loaded from them at construction. Register,
 * Notify and Unregister take agent state reports and apply them through
 * PersistentAgentRegistration.Update, which writes changed fields back to the store. They then
 * raise Added, Ready, ShuttedDown or Removed. Reads and writes of the list happen under _syncRoot,
 * while store calls, updates and event handlers run outside the lock. After a register or notify,
 * other registrations with the same runner endpoint are unregistered, so each endpoint keeps one
 * registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Resources;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Controller.Execution
{
    internal class AgentReception : IAgentReception, IAgentRegistry
    {
        private readonly IDataSource _source;
        /// <summary>
        /// Guards _registrations and is held only around list access, so store calls and event
        /// handlers do not run while it is held.
        /// </summary>
        private readonly object _syncRoot;
        /// <summary>
        /// Holds one entry per agent ID. Notify and Unregister cast entries with as and treat
        /// anything that is not a PersistentAgentRegistration as not registered.
        /// </summary>
        private readonly List<AgentRegistration> _registrations;

        /// <summary>
        /// A registration that can persist itself: during Update it gathers change notifications
        /// and writes the stored Agent row once, only if some field changed.
        /// </summary>
        private class PersistentAgentRegistration : AgentRegistration
        {
            #region static members

            /// <summary>
            /// Rebuilds a registration from a stored row. Metadata is seeded with the runner
            /// endpoint, as Update does, but AgentHost, hardware figures and executing tasks are
            /// not copied from the row.
            /// </summary>
            public static AgentRegistration Load(Agent agent)
            {
                return new PersistentAgentRegistration(agent.Id)
                {
                    Status = agent.Status,
                    AgentVersion = agent.AgentVersion,
                    RunnerMexEndpointAddress = agent.RunnerMexEndpoint,
                    DiagnosticMexEndpointAddress = agent.DiagnosticMexEndpoint,
                    Metadata = agent.RunnerMexEndpoint
                };
            }

            #endregion

            #region .ctor

            public PersistentAgentRegistration(Guid id) : base(id)
            {
            }

            #endregion

            #region public members

            public void Update(IDataSource source, AgentState agentState)
            {
                if (agentState == null)
                    throw new ArgumentNullException("agentState");

                // A running agent that now reports Ready or Uninstalled is first moved to
                // ShuttedDown, so Working followed by Uninstalled passes through ShuttedDown. This
                // runs before onUpdate is attached, so any notification it triggers goes straight
                // to the base class instead of being folded into the single one at the end.
                if (Status == AgentStatus.Ready || Status == AgentStatus.Working)
                {
                    if (agentState.Status == AgentStatus.Ready || agentState.Status == AgentStatus.Uninstalled)
                        Status = AgentStatus.ShuttedDown;
                }

                // While onUpdate is attached, the RaiseChanged override sends every change to it
                // instead of the base. The setters below therefore only flip changed, and
                // listeners get one notification after the row is written.
                bool changed = false;
                Action<AgentRegistration> onUpdate = (x) => changed = true;
                AgentRegistrationChanged += onUpdate;

                Status = agentState.Status;
                string value;
                // Each key is optional and a missing key leaves the current value. A numeric value
                // that fails to parse is ignored in the same way.
                if (agentState.TryGetValue("AgentVersion", out value))
                    AgentVersion = value;
                if (agentState.TryGetValue("AgentHost", out value))
                    AgentHost = value;
                // Metadata is kept equal to the runner endpoint.
                if (agentState.TryGetValue("RunnerMexEndpoint", out value))
                    RunnerMexEndpointAddress = Metadata = value;
                if (agentState.TryGetValue("DiagnosticMexEndpoint", out value))
                    DiagnosticMexEndpointAddress = value;

                int processorCount;
                if (agentState.TryGetValue("ProcessorCount", out value) && Int32.TryParse(value, out processorCount))
                    ProcessorCount = processorCount;
                ulong availablePhysicalMemory;
                if (agentState.TryGetValue("AvailablePhysicalMemory", out value) && UInt64.TryParse(value, out availablePhysicalMemory))
                    AvailablePhysicalMemory = availablePhysicalMemory;
                int cpuFrequency;
                if (agentState.TryGetValue("CPUFrequency", out value) && Int32.TryParse(value, out cpuFrequency))
                    CPUFrequency = cpuFrequency;
                // The value is a semicolon-separated list of task GUIDs, and empty parts or parts
                // that are not GUIDs are dropped: "g1;;bad;g2" with two valid GUIDs gives two IDs.
                // An empty string clears the list, while a missing key keeps it unchanged.
                if (agentState.TryGetValue("ExecutingTasks", out value))
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        List<Guid> ids = new List<Guid>();
                        string[] taskIds = value.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string taskId in taskIds)
                        {
                            try
                            {
                                ids.Add(new Guid(taskId));
                            }
                            catch 
                            {
                                // ignore exception
                            }
                        }

                        ExecutingTasks = ids.ToArray();
                    }
                    else
                        ExecutingTasks = new Guid[0];
                }
                
                // Detaching here makes changes made outside Update reach the base notification
                // again.
                AgentRegistrationChanged -= onUpdate;

                if (!changed)
                    return;
                
                // Only status, version, host and the two endpoints are stored. Processor count,
                // memory, CPU frequency and executing tasks live only in memory.
                source.Update<Agent>(x => x.Id == Id, (x) =>
                {
                    x.Status = Status;
                    x.AgentVersion = AgentVersion;
                    x.AgentHost = AgentHost;
                    x.RunnerMexEndpoint = RunnerMexEndpointAddress;
                    x.DiagnosticMexEndpoint = DiagnosticMexEndpointAddress;
                });
                base.RaiseChanged();
            }

            #endregion

            #region AgentRegistration overriden members

            /// <summary>
            /// Sends notifications to the private event while Update has a handler attached;
            /// otherwise behaves like the base.
            /// </summary>
            protected override void RaiseChanged()
            {
                if (AgentRegistrationChanged != null)
                    AgentRegistrationChanged(this);
                else
                    base.RaiseChanged();
            }

            #endregion

            #region private members

            private event Action<AgentRegistration> AgentRegistrationChanged;

            #endregion
        }

        #region .ctor

        public AgentReception(IDataSource source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            _source = source;
            _syncRoot = new object();
            // Every stored Agent row becomes a registration, whatever its status.
            _registrations =
                source.Query<Agent, Agent[]>(
                    agents => { return agents.ToArray(); }).
                    Select( PersistentAgentRegistration.Load ).ToList();
        }

        #endregion

        #region IAgentStatusQuery members

        /// <summary>
        /// Runs the caller's query over the live list while holding the lock. The query should
        /// build its result inside, for example with ToArray, because a deferred sequence would be
        /// enumerated after the lock is released.
        /// </summary>
        public TResult Query<TResult>(Func<IQueryable<AgentRegistration>, TResult> query)
        {
            if (query == null)
                throw new ArgumentNullException("query");
            lock (_syncRoot)
            {
                return query( _registrations.AsQueryable() );
            }
        }

        #endregion

        #region IAgentReception members

        public IAgentRegistration Register(AgentState agentState)
        {
            if (agentState == null)
                throw new ArgumentNullException("agentState");

            // Only a freshly installed agent may register; later states arrive through Notify and
            // Unregister.
            if (agentState.Status != AgentStatus.Installed)
                throw new ArgumentOutOfRangeException("agentState", SR.AgentReception_AgentMustBeRegisteredWithInstalledState);

            lock (_syncRoot)
            {
                if (_registrations.Any(x => x.Id == agentState.Id))
                    throw new InvalidOperationException(string.Format(SR.AgentReception_AgentAlreadyRegistered, agentState.Id.ToString()));
            }

            // An agent that reports Guid.Empty as its ID gets a new one.
            var id = Guid.Equals(Guid.Empty, agentState.Id) ? Guid.NewGuid() : agentState.Id;
            string host = String.Empty;
            if (agentState.TryGetValue("AgentHost", out host) && !string.IsNullOrEmpty(host))
            {
                // get valid agent id by host (in case of agent was updated and restarted)
                Guid existingId = GetAgentId(host);
                // A stored row with the same host means the agent restarted or was updated. Its ID
                // is reused and its old registration is unregistered first. Unregister throws
                // AgentIsNotRegisteredException if no in-memory registration carries that ID.
                if (Guid.Empty != existingId)
                {
                    id = existingId;
                    var registrationTemp = new PersistentAgentRegistration(existingId);
                    Unregister(registrationTemp,
                               new AgentState(existingId, AgentStatus.Uninstalled));
                }
            }

            // The row starts with empty fields; the Update call below fills them from agentState
            // and writes them back.
            Agent agent = new Agent()
            {
                Id = id,
                Status = AgentStatus.Installed,
                AgentVersion = string.Empty,
                RunnerMexEndpoint = string.Empty,
                DiagnosticMexEndpoint = string.Empty,
            };
            _source.Insert(agent);

            PersistentAgentRegistration registration = new PersistentAgentRegistration(id);
            // The registration is listed before Update runs, so Query can see it while its fields
            // are still being filled.
            lock (_syncRoot)
            {
                _registrations.Add(registration);
            }
            registration.Update(_source, agentState);
            if (Added != null)
                Added(registration);
            // Unregisters any other registration that already uses this runner endpoint.
            RemoveDuplicates(registration);

            return registration;
        }

        public void Notify(AgentState agentState)
        {
            if (agentState == null)
                throw new ArgumentNullException("agentState");

            switch (agentState.Status)
            {
                case AgentStatus.Ready:
                case AgentStatus.Working:
                case AgentStatus.ShuttedDown:
                    break;
                default:
                    throw new ArgumentOutOfRangeException("agentState",
                                                          "An agent notification is allowed only for the following agent statuses: Ready, Working, ShuttedDown.");
            }

            PersistentAgentRegistration registration;

            lock (_syncRoot)
            {
                registration = _registrations.SingleOrDefault(x => x.Id == agentState.Id) as PersistentAgentRegistration;
            }
            if (registration == null)
                throw new AgentIsNotRegisteredException();

            // The status is captured before Update rewrites it, to tell a restart from a first
            // Ready.
            var initialStatus = registration.Status;
            registration.Update(_source, agentState);
			switch (agentState.Status)
            {
                case AgentStatus.Ready:
				// A Ready report from an agent that was already Ready or Working means it
				// restarted, so ShuttedDown fires before Ready. A Working report raises no event.
				if (initialStatus == AgentStatus.Ready || initialStatus == AgentStatus.Working)
                    {
                        if (ShuttedDown != null)
                            ShuttedDown(registration);
                    }
                    if (Ready != null)
                        Ready(registration);
                    break;
                case AgentStatus.ShuttedDown:
                    if (ShuttedDown != null)
                        ShuttedDown(registration);
                    break;
            }
            RemoveDuplicates(registration);
        }

        public void Unregister(IAgentRegistration registration, AgentState agentState)
        {
            if (registration == null)
                throw new ArgumentNullException("registration");

            if (agentState == null)
                throw new ArgumentNullException("agentState");

            if (agentState.Status != AgentStatus.Uninstalled)
                throw new ArgumentOutOfRangeException("agentState", "An agent must be unregistered with Uninstalled state.");

            PersistentAgentRegistration persistentAgentRegistration;
            lock (_syncRoot)
            {
                // The lookup is by ID, so any IAgentRegistration carrying a registered ID works,
                // such as the temporary one Register builds. SingleOrDefault throws if two entries
                // share the ID.
                persistentAgentRegistration = _registrations.SingleOrDefault(x => x.Id == registration.Id) as PersistentAgentRegistration;
            }

            if (persistentAgentRegistration == null)
                throw new AgentIsNotRegisteredException();

            var initialStatus = persistentAgentRegistration.Status;
            persistentAgentRegistration.Update(_source, agentState);

            // Only an agent that was running gets ShuttedDown before Removed.
            if (initialStatus == AgentStatus.Ready || initialStatus == AgentStatus.Working)
            {
                if (ShuttedDown != null)
                    ShuttedDown(persistentAgentRegistration);
            }

            if (Removed != null)
                Removed(persistentAgentRegistration);

            // The registration is removed from memory only after the events, so handlers can still
            // find it through Query; the stored row is deleted last.
            lock (_syncRoot)
            {
                _registrations.Remove(persistentAgentRegistration);
            }
            _source.Delete<Agent>(x => x.Id == persistentAgentRegistration.Id);
        }

        public event Action<AgentRegistration> Added;

        public event Action<AgentRegistration> Ready;

        public event Action<AgentRegistration> ShuttedDown;

        public event Action<AgentRegistration> Removed;

        #endregion

        #region private members

        /// <summary>
        /// Reads every stored row and returns the ID of the first one with a matching host, or
        /// Guid.Empty when none matches.
        /// </summary>
        private Guid GetAgentId(string host)
        {
            return _source.Query<Agent, Agent[]>(agents => { return agents.ToArray(); })
                .Where(x => x.AgentHost == host)
                .Select(o => o.Id)
                .FirstOrDefault();
        }

        private void RemoveDuplicates(AgentRegistration agentRegistration)
        {
            // Without a runner endpoint there is nothing to compare.
            if (agentRegistration.RunnerMexEndpoint == null)
                return;

            // The duplicates are copied under the lock and unregistered outside it, because
            // Unregister raises events and takes the lock itself.
            AgentRegistration[] dupRegistrations;
            lock (_syncRoot)
            {
                dupRegistrations = _registrations.Where(x => x.RunnerMexEndpoint != null && x.Id != agentRegistration.Id && x.RunnerMexEndpoint.Equals(agentRegistration.RunnerMexEndpoint)).ToArray();
            }
            for (int i = dupRegistrations.Length - 1; i >= 0; i--)
            {
                Unregister(dupRegistrations[i], new AgentState(dupRegistrations[i].Id, AgentStatus.Uninstalled));
            }
        }
        #endregion
    }
}
