using System;
using System.Threading.Tasks;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Remoting.Controller;
using Akka.Actor;

namespace QuaveRen.Server.Runner.TeslaNb
{
	/// <summary>
	/// Sends this agent's status to the controller and re-registers when the controller no longer
	/// knows the agent.
	/// </summary>
	internal class AgentStateNotifier
	{
		private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

		private readonly Akka.Actor.ActorSelection _consumer;
		private readonly Func<AgentStatus, AgentState> _stateProvider;

		public AgentStateNotifier(Akka.Actor.ActorSelection consumer, Func<AgentStatus, AgentState> stateProvider)
		{
			if (consumer == null)
			{
				throw new ArgumentNullException("consumer");
			}
			if (stateProvider == null)
			{
				throw new ArgumentNullException("stateProvider");
			}
			_consumer = consumer;
			_stateProvider = stateProvider;
		}

		public Task NotifyReady()
		{
			// Only the Ready notice retries after a timeout. Working and Stopped give up after one
			// unanswered Ask.
			return Notify(_stateProvider(AgentStatus.Ready), retry: true);
		}

		public Task NotifyWorking()
		{
			return Notify(_stateProvider(AgentStatus.Working));
		}

		public Task NotifyShutDown()
		{
			return Notify(_stateProvider(AgentStatus.Stopped));
		}

		/// <summary>
		/// With retry set, a controller that never replies keeps this call retrying, and the
		/// returned task does not complete.
		/// </summary>
		private async Task Notify(AgentState agentState, bool retry=false)
		{
			try
			{
				// Notify executor
				var result = await _consumer.Ask(agentState, Timeout);

				// Check does the RA know about us.
				if (result is AgentIsNotRegisteredFault && agentState.Status != AgentStatus.Stopped && agentState.Status != AgentStatus.ShuttingDown)
				{
					// We should say that Runner left.
					await _consumer.Ask(new AgentState(Guid.Empty, AgentStatus.FailedToStart, agentState.Properties), Timeout);
					// And ask for registration.
					var regResult = await _consumer.Ask(new AgentState(Guid.Empty, AgentStatus.Registration, agentState.Properties), Timeout);
					// Any reply other than an AgentRegistration ends the re-registration attempt
					// with an exception to the caller.
					var registration = regResult as AgentRegistration;
					if (registration == null)
					{
						throw new AgentIsNotRegisteredException();
					}
					// The new id is written both to the outgoing state and to the shared settings,
					// so later notices from any caller carry it.
					agentState.Id = Resources.Settings.AgentId = Guid.Parse(registration.Id);
					DiagContext.Runner.TraceVerbose("Agent registered id = " + Resources.Settings.AgentId);
					// After that notify the status again.
					await _consumer.Ask(agentState, Timeout);
				}
			}
			catch (Akka.Actor.AskTimeoutException)
			{
				// If the delegate does not reply, then just ignore it. The retrying will resolve a situation
				// when the delegate was recreated after its faulting.
				if (retry)
				{
					// On a timeout the whole sequence starts again, including the check for a
					// missing registration.
					await Notify(agentState, retry: true);
				}
			}
		}
	}
}
