/*
 * Represents the agent in the service container. It reports "working" and "shut down" states
 * through the state notifier, and keeps a memory monitor that can ask for a restart. Restart ends
 * the whole process, while BeforeRestarted sends the shut-down notice and disposes the monitor.
 */
using System;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Runner.TeslaNb;

namespace QuaveRen.Server.Runner {
    internal class Agent : Execution.IAgent, IMonitorable {

        public Agent(StateProvider stateProvider, AgentStateNotifier stateNotifier) {
            // Both dependencies are required, so a container missing either one fails here with
            // ArgumentNullException.
            if (stateNotifier == null) { throw new ArgumentNullException(nameof(stateNotifier)); }
            if (stateProvider == null) { throw new ArgumentNullException(nameof(stateProvider)); }

            _stateProvider = stateProvider;

            _stateNotifier = stateNotifier;

            ((IMonitorable)this).MemoryMonitor = new MemoryMonitor(this, Settings.MemoryLimit);
        }

        /// <summary>
        /// Blocks the caller until the notification task finishes, so a failed notification
        /// surfaces as an exception from Wait.
        /// </summary>
        public void CheckConnection() => _stateNotifier.NotifyWorking().Wait();

        internal void NotifyShuttedDown() => _stateNotifier.NotifyShutDown().Wait();

        internal void Restart(string reason) {
            DiagContext.Runner.TraceVerbose($"Agent is restarting with reason: {reason}");
            // Never returns: Environment.Exit terminates the process with exit code -1 right after
            // the trace.
            Environment.Exit(-1);
        }

        void IMonitorable.Restart(string reason) => Restart(reason);
        void IMonitorable.BeforeRestarted() {
            NotifyShuttedDown();

            // The null check lets BeforeRestarted run more than once, because the first call
            // clears the monitor.
            if (((IMonitorable)this).MemoryMonitor != null) {
                ((IMonitorable)this).MemoryMonitor.Dispose();
                ((IMonitorable)this).MemoryMonitor = null;
            }
        }

        MemoryMonitor IMonitorable.MemoryMonitor { get; set; }

        private readonly AgentStateNotifier _stateNotifier;
        private readonly StateProvider _stateProvider;

    }
}
