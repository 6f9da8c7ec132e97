/*
 * Keeps an in-memory list of agent proxies in step with the agent registry and hands tasks to one
 * of them. Initialize loads registrations in Starting or Online status at construction, and the
 * registry's Ready and ShuttedDown events then add and remove proxies under a lock on the list.
 * Delegate reads the task's assignee and allowed agents from the data source, picks an agent by
 * comparer order and license status, and either fails the task with a fault or calls Execute on
 * the chosen proxy. While no agents exist, a timer counts up to WaitTimeout ticks and then raises
 * AgentRestartTimeout; a newly ready agent resets that count and raises AgentAvailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Timers;
using QuaveRen.Server.Configuration;
using QuaveRen.Server.Controller.Configuration;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Journal;
using QuaveRen.Server.Controller.Resources;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Extensibility;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Controller.Execution
{
    internal class AgentManager : IAgentManager
    {
        /// <summary>
        /// Timer period in milliseconds; with the default of 24 ticks, the wait for a first agent
        /// lasts about 24 × 5000 ms = 120 seconds.
        /// </summary>
        private const int WaitTimerInterval = 5000;
        private const int DefaultWaitTimeout = 24;

        private readonly IServiceProvider _serviceProvider;
        private readonly IAgentRegistry _registry;
        private readonly IDataSource _taskSource;
        private readonly IAgentClientFactory _factory;

        /// <summary>
        /// Created lazily by AgentComparer on first use and then kept, so it holds the license
        /// manager found at that first call.
        /// </summary>
        private IComparer<AgentProxy> _agentComparer;

        private int _waitTimeout = DefaultWaitTimeout;
        private readonly List<AgentProxy> _agents;
        private Timer _waitTimer;
        /// <summary>
        /// Ticks counted since the last reset; once it reaches WaitTimeout, StartWaitTimer refuses
        /// to restart and Delegate fails tasks outright.
        /// </summary>
        private int _waitCount;

        /// <summary>
        /// Shared fault results written into a task's Details by FailTask; being static, one
        /// instance is reused for every failed task.
        /// </summary>
        private static readonly TaskFault NoAgentsAvailableFault = new TaskFault
        {
            Details = new ExceptionDetail(
                    new InformationException(SR.TaskFault_NoAgents))
        };

        private static readonly TaskFault InvalidLicenseFault = new TaskFault
        {
            Details = new ExceptionDetail(
                new InformationException(SR.TaskFault_NoLicensedAgents))
        };

        private static readonly TaskFault ExpiredLicenseFault = new TaskFault
        {
            Details = new ExceptionDetail(
                new InformationException(SR.TaskFault_ExpiredLicense))
        };

        public AgentManager(IServiceProvider serviceProvider, IAgentRegistry registry, IDataSource taskSource,
            IAgentClientFactory factory)
        {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");
            if (registry == null)
                throw new ArgumentNullException("registry");
            if (taskSource == null)
                throw new ArgumentNullException("taskSource");
            if (factory == null)
                throw new ArgumentNullException("factory");

            _serviceProvider = serviceProvider;
            _registry = registry;
            _taskSource = taskSource;
            _factory = factory;

            // Registry events keep the list current after the initial load done by Initialize.
            _registry.Ready += OnAgentReady;
            _registry.ShuttedDown += OnAgentShuttedDown;

            _agents = new List<AgentProxy>();

            Initialize();
        }

        public event Action AgentAvailable;
        public event Action AgentRestartTimeout;

        /// <summary>
        /// Returns true when the task has been dealt with, either handed to an agent or failed, and
        /// false when it should be offered again later.
        /// </summary>
        public bool Delegate(Guid taskId)
        {
            // With no agents, calls start or keep the wait timer and return false; only once the
            // tick budget is spent does the task fail with NoAgentsAvailableFault and count as
            // handled.
            if (_agents.Count == 0)
            {
                if (StartWaitTimer())
                {
                    return false;
                }

                FailTask(taskId, NoAgentsAvailableFault);

                return true;
            }

            // Both reads hit the data source outside the lock, so only the selection itself is
            // serialized against agents joining or leaving.
            var assignee = FindAssignee(taskId);
            var allowedAgents = GetAllowedAgents(taskId);
            AgentProxy agentProxy;
            lock (_agents)
            {
                agentProxy = SelectAgent(assignee, allowedAgents);
                if (agentProxy == null)
                {
                    return false;
                }
            }

            // CheckLicense fails the task itself when the chosen agent is not licensed, which is
            // why a false result here still returns true.
            if (!CheckLicense(taskId, agentProxy))
            {
                return true;
            }

            // A non-empty assignee is expected only for tasks in FailedOnFirstAttempt or
            // Reexecuting state; other states are traced as an error, and in every case the
            // assignee is cleared before the task is handed on.
            if (assignee.HasValue && Guid.Empty != assignee)
            {
                // The status column is read as a byte and cast to the enum.
                var taskEntryStatus = (TaskEntryStatus)_taskSource.Query<TaskEntry, byte>(queryEntries => { return queryEntries.Where(x => x.Id == taskId).Select(x => x.TaskEntryStatus).FirstOrDefault(); });
                if (taskEntryStatus != TaskEntryStatus.FailedOnFirstAttempt && taskEntryStatus != TaskEntryStatus.Reexecuting)
                    DiagContext.Controller.TraceError(SR.AgentManager_TaskIsAlreadyAssigned);
                _taskSource.Update<TaskEntry>((x) => x.Id == taskId,
                    (x) => { x.Assignee = null; });
            }

            // Checked again outside the lock because the agent's availability can change after
            // selection; returning false leaves the task for a later attempt.
            if (!agentProxy.CanAcceptTask)
            {
                return false;
            }
            agentProxy.Execute(taskId);
            return true;
        }

        /// <summary>
        /// Tasks with no assignee, or whose agent is no longer in the list, are cancelled directly
        /// in the data source; otherwise cancellation goes through the owning proxy.
        /// </summary>
        public void Cancel(Guid taskId)
        {
            AgentProxy agentProxy;
            var agentId = FindAssignee(taskId);
            lock (_agents)
            {
                agentProxy = _agents.FirstOrDefault(x => x.Id == agentId);
            }
            if (agentProxy == null)
            {
                _taskSource.CancelTask(taskId);

                return;
            }

            agentProxy.Cancel(taskId);
        }

        /// <summary>
        /// False for an unknown agent, without asking any proxy.
        /// </summary>
        public bool CheckConnection(Guid agentId)
        {
            AgentProxy agentProxy;
            lock (_agents)
            {
                agentProxy = _agents.FirstOrDefault(x => x.Id == agentId);
            }
            return agentProxy != null && agentProxy.CheckConnection();
        }

        /// <summary>
        /// Must run while holding the lock on _agents. Priority: the first free licensed agent that
        /// is not the current assignee, then the assignee itself if free and licensed, then, only
        /// when no busy agent is licensed, the first free unlicensed one so CheckLicense can fail
        /// the task. Example: A free, licensed and assignee, B busy and licensed, C free and
        /// unlicensed gives A; without A the result is null, because B is licensed and the task
        /// waits for it.
        /// </summary>
        private AgentProxy SelectAgent(Guid? assignee, ICollection<Guid> allowedAgents)
        {
            var orderedAgents = _agents.OrderBy(x => x, AgentComparer);

            AgentProxy selectedAgent = null;
            AgentProxy assignedAgent = null;
            AgentProxy agentGoingToExpire = null;
            var licensedAgentsExist = false;

            foreach (var agent in orderedAgents)
            {
                // A null allowedAgents means any agent may run the task.
                if (allowedAgents != null && !allowedAgents.Contains(agent.Id))
                    continue;

                if (agent.CanAcceptTask)
                {
                    if (IsLicenced(agent))
                    {
                        if (!assignee.HasValue || agent.Id != assignee.Value)
                        {
                            selectedAgent = agent;
                            break;
                        }
                        if (assignedAgent == null)
                            assignedAgent = agent;
                    }
                    else if (agentGoingToExpire == null)
                    {
                        agentGoingToExpire = agent;
                    }
                }
                else
                    licensedAgentsExist |= IsLicenced(agent);
            }

            selectedAgent = selectedAgent ?? assignedAgent;

            if (selectedAgent == null && !licensedAgentsExist)
                return agentGoingToExpire;

            return selectedAgent;
        }

        /// <summary>
        /// AboutToExpire counts as licensed; a missing license manager makes every agent
        /// unlicensed.
        /// </summary>
        private bool IsLicenced(AgentProxy agent)
        {
            var licenseManager = LicenseManager;
            if (licenseManager == null)
                return false;
            var status = licenseManager.GetLicenseStatus(agent.Id);
            return status == LicenseStatus.Activated || status == LicenseStatus.AboutToExpire;
        }

        /// <summary>
        /// Null when the task has no assignee or no matching row exists.
        /// </summary>
        private Guid? FindAssignee(Guid taskId)
        {
            return _taskSource.Query<TaskEntry, Guid?>(entries => entries.Where(x => x.Id == taskId).Select(x => x.Assignee).FirstOrDefault());
        }

        /// <summary>
        /// Null means no restriction: returned when the row or its Task is missing, FromData yields
        /// null, or the AllowedAgents list is empty.
        /// </summary>
        private ICollection<Guid> GetAllowedAgents(Guid taskId)
        {
            var task = _taskSource.Query<TaskEntry, Task>(entries => entries.Where(x => x.Id == taskId).Select(x => x.Task).FirstOrDefault());

            if (task == null)
                return null;

            var spec = TaskDefinitionExtensions.FromData(String.Empty, task.Data);
            if (spec == null || spec.AllowedAgents.Count <= 0)
                return null;

            return spec.AllowedAgents;
        }

        /// <summary>
        /// Resolved from the service provider on every access; callers check for null.
        /// </summary>
        private ILicenseManager LicenseManager
        {
            get { return _serviceProvider.Get<ILicenseManager>(); }
        }

        private IComparer<AgentProxy> AgentComparer
        {
            get { return _agentComparer ?? (_agentComparer = new AgentProxy.AgentComparer(LicenseManager)); }
        }

        /// <summary>
        /// Returns true only for Activated or AboutToExpire; NoLicense and a missing license
        /// manager fail the task with InvalidLicenseFault, Expired with ExpiredLicenseFault, and
        /// any other status throws.
        /// </summary>
        private bool CheckLicense(Guid taskId, AgentProxy agentProxy)
        {
            var licenseManager = LicenseManager;
            if (licenseManager == null)
            {
                FailTask(taskId, InvalidLicenseFault);

                return false;
            }

            var licenseStatus = licenseManager.GetLicenseStatus(agentProxy.Id);

            switch (licenseStatus)
            {
                case LicenseStatus.AboutToExpire:
                case LicenseStatus.Activated:
                    return true;
                case LicenseStatus.NoLicense:
                    FailTask(taskId, InvalidLicenseFault);
                    return false;
                case LicenseStatus.Expired:
                    FailTask(taskId, ExpiredLicenseFault);
                    return false;
                default:
                    throw new ArgumentOutOfRangeException("licenseStatus");
            }
        }

        private void FailTask(Guid taskId, ITaskResult result)
        {
            // Runs both updates through the data source's Chain call.
            _taskSource.Chain(source => ChainTaskFail(source, taskId, result));
        }

        /// <summary>
        /// Cancels every job containing the task, then marks the task Failed and clears its
        /// assignee; an existing Details value is kept, so the fault is written only when none was
        /// recorded.
        /// </summary>
        private static void ChainTaskFail(IDataSource source, Guid taskId, ITaskResult result)
        {
            source.Update<JobEntry>(x => x.TaskEntries.Any(y => y.Id == taskId),
                x => { x.Status = JobEntryStatus.Cancelled; });
            source.Update<TaskEntry>(x => x.Id == taskId,
                x =>
                {
                    if (x.Details == null)
                        x.Details = SerializationExtension.ToBinaryData(result);
                    x.Status = TaskEntryStatus.Failed;
                    x.Assignee = null;
                });
        }

        /// <summary>
        /// Adding first lets RaiseAgentAvailable see the new agent; the reset gives a later outage
        /// the full wait again.
        /// </summary>
        private void OnAgentReady(AgentRegistration agentRegistration)
        {
            AddAgent(agentRegistration);
            ResetWaitTimer();
            RaiseAgentAvailable();
        }

        private void OnAgentShuttedDown(AgentRegistration agentRegistration)
        {
            RemoveAgent(agentRegistration);
        }

        private void AddAgent(AgentRegistration agentRegistration)
        {
            lock (_agents)
            {
                PushAgent(agentRegistration);
            }
        }

        private void PushAgent(AgentRegistration agentRegistration)
        {
            var agent = new AgentProxy(agentRegistration, _taskSource, _factory);
            _agents.Add(agent);
            // Unwired in RemoveAgent before disposal, so a removed proxy no longer raises
            // AgentAvailable.
            agent.CanAcceptTaskChanged += OnCanAcceptTaskChanged;
        }

        private void RemoveAgent(AgentRegistration agentRegistration)
        {
            AgentProxy agent;
            lock (_agents)
            {
                // Unknown ids are ignored, so a repeated shutdown event does nothing.
                agent = _agents.FirstOrDefault(x => x.Id == agentRegistration.Id);
                if (agent == null)
                    return;
                agent.CanAcceptTaskChanged -= OnCanAcceptTaskChanged;
                _agents.Remove(agent);
                agent.Dispose();
            }
        }

        private void OnCanAcceptTaskChanged(AgentProxy agent)
        {
            RaiseAgentAvailable();
        }

        private void Initialize()
        {
            var registrations = _registry.Query(x => x.Where(r => r.Status == AgentStatus.Starting || r.Status == AgentStatus.Online).ToArray());

            lock (_agents)
            {
                foreach (var registration in registrations)
                {
                    PushAgent(registration);
                }
            }
        }

        /// <summary>
        /// The event is raised outside the lock and only when at least one agent can accept a task.
        /// </summary>
        private void RaiseAgentAvailable()
        {
            lock (_agents)
            {
                if (!_agents.Any(x => x.CanAcceptTask))
                    return;
            }
            if (AgentAvailable != null)
                AgentAvailable();
        }

        /// <summary>
        /// Counted in ticks of WaitTimerInterval; values of zero or below throw.
        /// </summary>
        internal int WaitTimeout
        {
            get { return _waitTimeout; }
            set
            {
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("value");
                _waitTimeout = value;
            }
        }

        /// <summary>
        /// Returns false once the tick budget is used up; otherwise creates the timer on first call
        /// or re-enables the existing one, so repeated calls while waiting share one timer.
        /// </summary>
        private bool StartWaitTimer()
        {
            if (_waitCount >= WaitTimeout)
            {
                return false;
            }

            if (_waitTimer == null)
            {
                _waitTimer = new Timer(WaitTimerInterval);
                _waitTimer.Elapsed += OnWaitTimer;
                _waitTimer.Enabled = true;
            }
            else
            {
                _waitTimer.Enabled = true;
            }
            return true;
        }

        /// <summary>
        /// Disposing here makes the next wait build a fresh timer.
        /// </summary>
        private void ResetWaitTimer()
        {
            if (_waitTimer != null)
            {
                lock (_waitTimer)
                {
                    _waitTimer.Enabled = false;
                    _waitTimer.Dispose();
                    _waitTimer = null;
                }
            }
            _waitCount = 0;
        }

        private void OnWaitTimer(object sender, ElapsedEventArgs e)
        {
            // Disabling stops further ticks while this one is handled; it is re-enabled below for
            // another 5000 ms unless the budget is spent.
            _waitTimer.Enabled = false;
            _waitCount++;

            // With WaitTimeout 24, the 24th tick lands here; _waitCount stays at 24, so Delegate
            // fails tasks until an agent becoming ready resets it.
            if (_waitCount >= WaitTimeout)
            {
                lock (_waitTimer)
                {
                    _waitTimer.Dispose();
                    _waitTimer = null;
                }

                if (AgentRestartTimeout != null)
                    AgentRestartTimeout();

                return;
            }

            _waitTimer.Enabled = true;
        }
    }
}
