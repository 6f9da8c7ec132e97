/*
 * Represents one registered agent to the controller. It sends execute and cancel calls over a
 * runner channel created per call. It tracks the task ids it believes are running, and derives
 * CanAcceptTask from reachability, the registration's consumable flag and a free processor slot.
 * Each tracked task starts with a validate deadline; once the registration reports the task, an
 * execute deadline replaces it, and each deadline fails the task if it passes. Terminal task
 * updates from the data source and registration changes keep the tracked list current.
 * AgentComparer ranks proxies when choosing an agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Journal;
using QuaveRen.Server.Controller.Resources;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Implementation.Data.Entity;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Runner;

namespace QuaveRen.Server.Controller.Execution
{
	internal class AgentProxy : IAgent, IDisposable
	{
		/// <summary>
		/// Shared fault results passed to FailTask on shutdown, on a missed validate deadline and
		/// on a missed execute deadline.
		/// </summary>
		private static readonly TaskFault AgentShutDownFault = new TaskFault { Details = new System.ServiceModel.ExceptionDetail(new InformationException(SR.TaskFault_AgentShutDown)) };
		private static readonly TaskFault TaskValidateTimeoutFault = new TaskFault { Details = new System.ServiceModel.ExceptionDetail(new InformationException(SR.TaskFault_TaskValidateTimeout)) };
		private static readonly TaskFault TaskExecuteTimeoutFault = new TaskFault { Details = new System.ServiceModel.ExceptionDetail(new InformationException(SR.TaskFault_TaskExecuteTimeout)) };

		/// <summary>
		/// Passed to the CommunicationQueue that runs the reachability probes queued by
		/// MakeInaccessible.
		/// </summary>
		private const double RepeatInterval = 5000.0;

		private readonly AgentRegistration _agentRegistration;
		private readonly IDataSource _taskSource;
		private readonly IAgentClientFactory _factory;
		private readonly CommunicationQueue _queue;
		/// <summary>
		/// One AgentTask per task id believed to run here, locked on itself; its count is checked
		/// against ProcessorCount when deciding acceptance.
		/// </summary>
		private readonly List<AgentTask> _executingTasks;
		/// <summary>
		/// False after a failed remote call until a queued probe succeeds.
		/// </summary>
		private bool _isAccessible;
		private bool _canAcceptTask;

		public AgentProxy(AgentRegistration agentRegistration, IDataSource taskSource, IAgentClientFactory factory)
		{
			if (agentRegistration == null) {
				throw new ArgumentNullException("agentRegistration");
			}
			if (taskSource == null) {
				throw new ArgumentNullException("taskSource");
			}
			if (factory == null) {
				throw new ArgumentNullException("factory");
			}

			_agentRegistration = agentRegistration;
			_taskSource = taskSource;
			_factory = factory;
			_queue = new CommunicationQueue(RepeatInterval);
			// Seeds the list with the tasks the registration already reports; each gets its own
			// validate timer.
			_executingTasks = new List<AgentTask>(_agentRegistration.ExecutingTasks.Select(x => new AgentTask(this, x)));
			_isAccessible = true;

			SetCanAcceptTask();
			_agentRegistration.Changed += OnAgentRegistrationChanged;
			// Only updates that move a task to Accomplished, Cancelled, FailedOnFirstAttempt or
			// Failed reach OnTaskEnded.
			_taskSource.AddEventHandler<TaskEntry>((operation, x) => operation == DataSourceOperation.Update && (x.Status == TaskEntryStatus.Accomplished || x.Status == TaskEntryStatus.Cancelled || x.Status == TaskEntryStatus.FailedOnFirstAttempt || x.Status == TaskEntryStatus.Failed), OnTaskEnded);
			// Even when the cause is a full agent or a non-consumable registration, the proxy is
			// marked unreachable, so acceptance returns only through the queued probe.
			if (!CanAcceptTask) {
				MakeInaccessible();
			}
		}

		/// <summary>
		/// Fails every tracked task with the shutdown fault (not forced), then disposes their
		/// timers; the array copy lets the list be cleared before disposal.
		/// </summary>
		public void Dispose()
		{
			_taskSource.RemoveEventHandler<TaskEntry>(OnTaskEnded);
			_agentRegistration.Changed -= OnAgentRegistrationChanged;
			_queue.Clear();
			lock (_executingTasks) {
				foreach (var task in _executingTasks) {
					FailTask(task.Id, AgentShutDownFault, false);
				}
				var tasks = _executingTasks.ToArray();
				_executingTasks.Clear();
				foreach (var task in tasks) {
					task.Dispose();
				}
			}
		}

		public Guid Id
		{
			get { return _agentRegistration.Id; }
		}

		/// <summary>
		/// Free slots times CPU frequency, e.g. 8 processors, 3 tasks, 2400 gives 5 * 2400 = 12000;
		/// it goes negative if tasks outnumber processors.
		/// </summary>
		private long CpuFactor
		{
			get
			{
				var _this = _agentRegistration;
				return (_this.ProcessorCount - ExecutingTasksCount) * _this.CPUFrequency;
			}
		}

		public bool CanAcceptTask
		{
			get { return _canAcceptTask; }
			private set
			{
				// The event fires only on a real change.
				if (_canAcceptTask == value) {
					return;
				}

				_canAcceptTask = value;
				RaiseCanAcceptTaskChanged();
			}
		}

		public event Action<AgentProxy> CanAcceptTaskChanged;

		public event Action<AgentProxy> TasksCompleted;

		/// <summary>
		/// The data source assignment comes first, then tracking, then the remote call. If the id
		/// is already tracked, AddTask throws after SetAssignee has already run. Any failure of the
		/// remote call marks the agent unreachable, resets the assignee, untracks the task and
		/// rethrows.
		/// </summary>
		public void Execute(Guid taskId)
		{
			if (!CanAcceptTask) {
				throw new InvalidOperationException(SR.AgentProxy_CannotAcceptTasks);
			}

			_taskSource.SetAssignee(taskId, _agentRegistration.Id);
			AddTask(taskId);
			try {
				using (var client = CreateClient()) {
					client.Execute(taskId);
				}
			}
			catch {
				MakeInaccessible();
				try {
					_taskSource.ResetAssignee(taskId, _agentRegistration.Id);
				}
				finally {
					RemoveTask(taskId);
				}
				throw;
			}
		}

		/// <summary>
		/// The data source cancel and untracking run whether or not the remote call succeeds; a
		/// failed call also marks the agent unreachable before rethrowing.
		/// </summary>
		public void Cancel(Guid taskId)
		{
			try {
				using (var client = CreateClient()) {
					client.Cancel(taskId);
				}
			}
			catch {
				MakeInaccessible();
				throw;
			}
			finally {
				try {
					_taskSource.CancelTask(taskId);
				}
				finally {
					RemoveTask(taskId);
				}
			}
		}

		/// <summary>
		/// Sends Execute with Guid.Empty as a probe; any exception yields false and no state
		/// changes.
		/// </summary>
		public bool CheckConnection()
		{
			try {
				using (var client = CreateClient()) {
					client.Execute(Guid.Empty);
				}
				return true;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// A duplicate id throws; acceptance is recomputed outside the lock.
		/// </summary>
		private void AddTask(Guid taskId)
		{
			lock (_executingTasks) {
				if (_executingTasks.Any(x => x.Id == taskId)) {
					throw new InvalidOperationException(string.Format(SR.AgentProxy_TaskIsAlreadyAssigned, taskId));
				}

				_executingTasks.Add(new AgentTask(this, taskId));
			}
			SetCanAcceptTask();
		}

		/// <summary>
		/// An untracked id is harmless, but acceptance is still recomputed and TasksCompleted may
		/// still fire if the list is empty.
		/// </summary>
		private void RemoveTask(Guid taskId)
		{
			DisposeTask(taskId);
			SetCanAcceptTask();
			RaiseTasksCompleted();
		}

		/// <summary>
		/// Returns true only to the caller that actually removed the entry, so Timeout fails a
		/// tracked task at most once.
		/// </summary>
		private bool DisposeTask(Guid taskId)
		{
			lock (_executingTasks) {
				var attachedTaskIndex = _executingTasks.FindIndex(x => x.Id == taskId);
				if (attachedTaskIndex < 0) {
					return false;
				}

				var attachedTask = _executingTasks[attachedTaskIndex];
				_executingTasks.RemoveAt(attachedTaskIndex);
				attachedTask.Dispose();
				return true;
			}
		}

		/// <summary>
		/// Does nothing while already unreachable, so at most one probe is queued at a time. The
		/// probe restores the flag only if its call succeeds.
		/// </summary>
		private void MakeInaccessible()
		{
			if (!_isAccessible) {
				return;
			}

			// Clearing CanAcceptTask through its setter raises CanAcceptTaskChanged.
			CanAcceptTask = _isAccessible = false;
			try {
				_queue.Enqueue(() =>
				{
					using (var client = CreateClient()) {
						client.Execute(Guid.Empty);
					}

					_isAccessible = true;
					SetCanAcceptTask();
				});
			}
			catch {
				// If enqueueing throws, the flag is restored, but CanAcceptTask stays false until
				// the next SetCanAcceptTask.
				_isAccessible = true;
			}
		}

		private IRunnerServiceChannel CreateClient()
		{
			return _factory.Create<IRunnerServiceChannel>(_agentRegistration.Id);
		}

		private void OnTaskEnded(DataSourceOperation operation, TaskEntry task)
		{
			RemoveTask(task.Id);
		}

		/// <summary>
		/// Known reported tasks are switched to their execute deadline. Reported tasks not yet
		/// tracked are added and switched at once. Tracked tasks the registration does not report
		/// keep their validate timer running.
		/// </summary>
		private void OnAgentRegistrationChanged(AgentRegistration agentRegistration)
		{
			lock (_executingTasks) {
				foreach (var executingTask in _executingTasks.Where(x => _agentRegistration.ExecutingTasks.Contains(x.Id))) {
					executingTask.Validate();
				}
				foreach (var taskId in _agentRegistration.ExecutingTasks.Where(x => !_executingTasks.Any(y => x == y.Id))) {
					var task = new AgentTask(this, taskId);
					_executingTasks.Add(task);
					task.Validate();
				}
			}

			SetCanAcceptTask();
		}

		private void SetCanAcceptTask()
		{	
			// For example, accessible, consumable, ProcessorCount 4 and 4 tracked tasks gives
			// false.
			CanAcceptTask = _isAccessible && _agentRegistration.IsConsumable && _executingTasks.Count < _agentRegistration.ProcessorCount;
		}

		private void RaiseCanAcceptTaskChanged()
		{
			if (CanAcceptTaskChanged != null) {
				CanAcceptTaskChanged(this);
			}
		}

		private int ExecutingTasksCount
		{
			get
			{
				lock (_executingTasks) {
					return _executingTasks.Count;
				}
			}
		}

		private void RaiseTasksCompleted()
		{
			// Fires only when no tracked task remains.
			if (ExecutingTasksCount == 0) {
				if (TasksCompleted != null) {
					TasksCompleted(this);
				}
			}
		}

		private void Timeout(Guid id, TaskFault fault, bool forceFail)
		{
			// Acts only if the task was still tracked, so a timeout that races with a normal end
			// does nothing.
			if (DisposeTask(id)) {
				FailTask(id, fault, forceFail);
				SetCanAcceptTask();
				RaiseTasksCompleted();
			}
		}

		/// <summary>
		/// Best-effort remote cancel: errors are swallowed and, unlike Cancel, do not mark the
		/// agent unreachable.
		/// </summary>
		private void StopTask(Guid taskId)
		{
			try {
				using (var client = CreateClient()) {
					client.Cancel(taskId);
				}
			}
			catch {
				// Nothing to do
			}
		}

		private void FailTask(Guid id, ITaskResult result, bool forceFail)
		{
			_taskSource.FailTask(id, result, forceFail);
		}

		private class AgentTask : IDisposable
		{
			/// <summary>
			/// Period for every timer; each callback disposes its own timer first, so a wait
			/// continues only by creating a new timer.
			/// </summary>
			private static readonly TimeSpan Negative = TimeSpan.FromTicks(-1);
			/// <summary>
			/// Caps any single wait at one day, so longer deadlines are reached in steps. For
			/// example, a 3-day timeout fires after 1 day, re-arms for 1 day, then for the
			/// remaining 1 day.
			/// </summary>
			private static readonly TimeSpan Maintenance = TimeSpan.FromDays(1);

			private readonly AgentProxy _agent;
			private readonly Guid _id;
			/// <summary>
			/// Absolute deadline, so each re-arm waits only the remaining time.
			/// </summary>
			private readonly DateTime _validateTimeout;

			private System.Threading.Timer _validateTimer;
			private DateTime _executeTimeout;
			private System.Threading.Timer _executeTimer;
			private readonly object _timerLock = new object();

			public AgentTask(AgentProxy agent, Guid id)
			{
				if (agent == null) {
					throw new ArgumentNullException("agent");
				}

				_agent = agent;
				_id = id;
				_validateTimeout = DateTime.Now + Settings.TaskValidateTimeout;
				var dueTime = Settings.TaskValidateTimeout < Maintenance ? Settings.TaskValidateTimeout : Maintenance;
				_validateTimer = new System.Threading.Timer(OnValidateTimeout, AgentProxy.TaskValidateTimeoutFault, dueTime, Negative);
			}

			public void Dispose()
			{
				DisposeValidateTimer();
				DisposeExecuteTimer();
			}

			public Guid Id
			{
				get { return _id; }
			}

			private void OnValidateTimeout(object state)
			{
				// A timer already disposed by Validate or Dispose makes this callback a no-op.
				if (!DisposeValidateTimer()) {
					return;
				}

				var now = DateTime.Now;
				// Deadline not yet reached: re-arm, passing the same fault along as the timer
				// state.
				if (_validateTimeout > now) {
					var dueTime = _validateTimeout - now < Maintenance ? _validateTimeout - now : Maintenance;
					_validateTimer = new System.Threading.Timer(OnValidateTimeout, state, dueTime, Negative);
				}
				else {
					_agent.Timeout(_id, (TaskFault)state, false);
				}
			}

			private void OnExecuteTimeout(object state)
			{
				if (!DisposeExecuteTimer()) {
					return;
				}

				var now = DateTime.Now;
				if (_executeTimeout > now) {
					var dueTime = _executeTimeout - now < Maintenance ? _executeTimeout - now : Maintenance;
					_executeTimer = new System.Threading.Timer(OnExecuteTimeout, null, dueTime, Negative);
				}
				else {
					// The remote task is stopped first, then failed with forceFail set, unlike a
					// validate timeout.
					_agent.StopTask(_id);
					_agent.Timeout(_id, AgentProxy.TaskExecuteTimeoutFault, true);
				}
			}

			public void Validate()
			{
				// Only the first call switches to the execute deadline; later calls find the
				// validate timer gone and return.
				if (!DisposeValidateTimer()) {
					return;
				}

				_executeTimeout = DateTime.Now + Settings.TaskExecuteTimeout;
				var dueTime = Settings.TaskExecuteTimeout < Maintenance ? Settings.TaskExecuteTimeout : Maintenance;
				_executeTimer = new System.Threading.Timer(OnExecuteTimeout, null, dueTime, Negative);
			}

			private bool DisposeValidateTimer()
			{
				// Unlocked check, repeated under the lock, so only one caller disposes the timer
				// and gets true.
				if (_validateTimer == null) {
					return false;
				}

				lock (_timerLock) {
					if (_validateTimer == null) {
						return false;
					}

					_validateTimer.Dispose();
					_validateTimer = null;
					return true;
				}
			}

			private bool DisposeExecuteTimer()
			{
				if (_executeTimer == null) {
					return false;
				}

				lock (_timerLock) {
					if (_executeTimer == null) {
						return false;
					}

					_executeTimer.Dispose();
					_executeTimer = null;
					return true;
				}
			}
		}

		/// <summary>
		/// Negative means x ranks first. A higher license status ranks first, then an agent that
		/// can accept tasks, then a larger CpuFactor, then more available physical memory.
		/// </summary>
		internal sealed class AgentComparer : IComparer<AgentProxy>
		{
			private readonly ILicenseManager _licenseManager;

			public AgentComparer(ILicenseManager licenseManager)
			{
				_licenseManager = licenseManager;
			}

			public int Compare(AgentProxy x, AgentProxy y)
			{
				if (x == null) {
					throw new ArgumentNullException("x");
				}
				if (y == null) {
					throw new ArgumentNullException("y");
				}
				if (ReferenceEquals(x, y)) {
					return 0;
				}

				// Without a license manager, ranking starts with acceptance.
				if (_licenseManager != null) {
					var status1 = _licenseManager.GetLicenseStatus(x.Id);
					var status2 = _licenseManager.GetLicenseStatus(y.Id);
					if (status1 != status2) {
						// Arguments are reversed so that higher statuses sort earlier.
						return status2.CompareTo(status1);
					}
				}

				if (!x.CanAcceptTask && y.CanAcceptTask) return 1;
				if (x.CanAcceptTask && !y.CanAcceptTask) return -1;

				var agent1 = x._agentRegistration;
				var agent2 = y._agentRegistration;
				var factor1 = x.CpuFactor;
				var factor2 = y.CpuFactor;
				// Factors 12000 and 9600 return negative, so x ranks first; equal factors fall
				// back to comparing memory, also in descending order.
				return factor1 == factor2 ? agent2.AvailablePhysicalMemory.CompareTo(agent1.AvailablePhysicalMemory) : factor2.CompareTo(factor1);
			}
		}
	}
}
