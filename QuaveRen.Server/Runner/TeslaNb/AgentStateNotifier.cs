/*
 * Reports this agent's status to a remote consumer actor. When the consumer answers that the agent
 * is not registered, it registers the agent and sends the status again. Each public method builds
 * an AgentState through the supplied provider and passes it to Notify, which uses Ask with a
 * five-second timeout. Only the ready notification repeats after a timeout, while the working and
 * shut-down notifications end quietly.
 */
using System;
using System.Threading.Tasks;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Remoting.Controller;
using Akka.Actor;
using Task = System.Threading.Tasks.Task;

namespace QuaveRen.Server.Runner.TeslaNb
{
    class AgentStateNotifier
    {
        private readonly ActorSelection _consumer;
        private readonly Func<AgentStatus, AgentState> _stateProvider;
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        public AgentStateNotifier(ActorSelection consumer, Func<AgentStatus, AgentState> stateProvider)
        {
            if (consumer == null)
                throw new ArgumentNullException("consumer");

            if (stateProvider == null)
                throw new ArgumentNullException("stateProvider");

            _consumer = consumer;
            _stateProvider = stateProvider;
        }

        public Task NotifyReady()
        {
            return Notify(_stateProvider(AgentStatus.Ready), true);
        }

        public Task NotifyWorking()
        {
            return Notify(_stateProvider(AgentStatus.Working));
        }

        public Task NotifyShutDown()
        {
            return Notify(_stateProvider(AgentStatus.ShutDown));
        }

        /// <summary>
        /// Unsecured consumer of MasterAgent should answer any messages to confirm successfully delivering
        /// </summary>
        private async Task Notify(AgentState agentState, bool retry = false)
        {
            bool timeout = false;

            try
            {
                // Only the reply to the first ask is inspected, and a shut-down or unknown status
                // is never followed by registration.
                if (await _consumer.Ask(agentState, Timeout) is AgentIsNotRegisteredFault
                    && agentState.Status != AgentStatus.ShutDown
                    && agentState.Status != AgentStatus.Unknown)
                {
                    // Registration is requested with an empty id and the same properties, and any
                    // reply other than AgentRegistration faults the returned task.
                    var agentRegistration = await _consumer.Ask(new AgentState(Guid.Empty, AgentStatus.Registration, agentState.Properties), Timeout) as AgentRegistration;
                    if (agentRegistration == null)
                        throw new AgentIsNotRegisteredException();

                    agentState.Id = new Guid(agentRegistration.Id);
                    // The new id goes into Settings.AgentId, which WorkerSupervisor reads when it
                    // builds worker properties, and the state is then sent again under that id.
                    Resources.Settings.AgentId = agentState.Id;
                    Diagnostics.DiagContext.Runner.TraceVerbose("Agent registered id = " + Resources.Settings.AgentId);
                    await _consumer.Ask(agentState, Timeout);
                }
            }
            catch (AskTimeoutException)
            {
                // A timeout in any of the three asks lands here, while other exceptions, including
                // AgentIsNotRegisteredException, propagate to the returned task.
                timeout = true;
            }

            if (timeout && retry)
            {
                // With retry set, the same state object is sent again, and this repeats until a
                // pass finishes without timing out.
                await Notify(agentState, retry);
            }
        }
    }
}
