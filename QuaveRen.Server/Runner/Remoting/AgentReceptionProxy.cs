/*
 * Forwards agent registration, unregistration and status notifications to a controller service,
 * creating a new controller channel for each call and disposing it afterwards. Readiness is
 * tracked as three states: null before any Ready outcome, true once a Ready notification has been
 * accepted, and false after unregistration or shutdown. Ready and Working notifications are only
 * placed on the shared communication queue. Register, Unregister and shutdown notifications call
 * the controller directly. Unregister and shutdown clear the queue first, so queued notifications
 * that have not yet run are dropped. If the controller answers a Ready notification with a
 * not-registered fault, the agent registers again and resends it.
 */
using System;
using System.ServiceModel;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.ServiceModel;

namespace QuaveRen.Server.Runner.Remoting
{
    internal class AgentReceptionProxy : IAgentReception
    {
        private readonly IClientFactory _factory;
        private readonly CommunicationQueue _queue;
        /// <summary>
        /// Register rejects only the true state and Unregister rejects only the false state, so the
        /// initial null state passes both checks.
        /// </summary>
        private bool? _isAgentReady;
        /// <summary>
        /// Set once a shutdown notification is sent, after which Working and further shutdown
        /// notifications are ignored. It is reset only on the re-registration path of a queued
        /// Ready notification.
        /// </summary>
        private bool _isAgentShuttedDown;
        /// <summary>
        /// True only while a queued Ready action is running, so a Working notification raised from
        /// inside that call is accepted before readiness is confirmed.
        /// </summary>
        private bool _callingNotifyReady;

        public AgentReceptionProxy(IClientFactory factory, CommunicationQueue queue)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            if (queue == null) throw new ArgumentNullException("queue");

            _factory = factory;
            _queue = queue;
            _isAgentReady = null;
        }

        /// <summary>
        /// Fails if readiness is already confirmed or if the status is not Installed. The
        /// controller's reply is converted from its data contract before the channel is disposed.
        /// </summary>
        public IAgentRegistration Register(AgentState agentState)
        {
            if (_isAgentReady.HasValue && _isAgentReady.Value)
                throw new InvalidOperationException("The agent is already registered and ready to use.");
            if (agentState.Status != AgentStatus.Installed)
                throw new InvalidOperationException("An agent must be registered with the Installed status.");

            using (var proxy = _factory.Create<IControllerServiceChannel>())
            {
                return proxy.Register(agentState).FromDataContract();
            }
        }

        /// <summary>
        /// Installed and Uninstalled belong to Register and Unregister, so they are refused here.
        /// Any status outside the listed values raises ArgumentOutOfRangeException.
        /// </summary>
        public void Notify(AgentState agentState)
        {
            switch (agentState.Status)
            {
                case AgentStatus.Installed:
                case AgentStatus.Uninstalled:
                    throw new InvalidOperationException(
                        "An agent notification must not occur with the Installed or Uninstalled status.");

                case AgentStatus.Ready:
                    NotifyReady(agentState);
                    break;
                case AgentStatus.Working:
                    NotifyWorking(agentState);
                    break;
                case AgentStatus.ShuttedDown:
                    NotifyShuttedDown(agentState);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The agent is marked not ready and the queue is cleared before the controller is called.
        /// If the call fails, the exception is discarded and the local state stays unregistered.
        /// </summary>
        public void Unregister(IAgentRegistration registration, AgentState agentState)
        {
            if (_isAgentReady.HasValue && !_isAgentReady.Value)
                throw new InvalidOperationException("The agent is not ready to be unregistered.");
            if (agentState.Status != AgentStatus.Uninstalled)
                throw new InvalidOperationException("An agent must be unregistered with the Uninstalled status.");

            _queue.Clear();
            _isAgentReady = false;

            try
            {
                using (var proxy = _factory.Create<IControllerServiceChannel>())
                {
                    proxy.Unregister(registration.ToDataContract(), agentState);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The controller is contacted only when the queue runs this action. On a not-registered
        /// fault, a fresh Installed state with an empty id is registered. The returned id is
        /// written into agentState so that the resend carries it.
        /// </summary>
        private void NotifyReady(AgentState agentState)
        {
            _queue.Enqueue(() =>
                               {
                                   try
                                   {
                                       _callingNotifyReady = true;

                                       using (var proxy = _factory.Create<IControllerServiceChannel>())
                                       {
                                           proxy.Notify(agentState);
                                       }
                                       _isAgentReady = true;
                                   }
                                   catch (FaultException<AgentIsNotRegisteredFault>)
                                   {
                                       // Register agent
                                       IAgentRegistration registration = Register(new AgentState(Guid.Empty, AgentStatus.Installed));

                                       // + store id
                                       Guid agentId = agentState.Id = registration.Id;
                                       // Also stored in Settings.AgentId, alongside the agentState
                                       // that is reused for the second Notify.
                                       Settings.AgentId = agentId;

                                       // Report again
                                       using (var proxy = _factory.Create<IControllerServiceChannel>())
                                       {
                                           proxy.Notify(agentState);
                                       }
                                       _isAgentReady = true;

                                       _isAgentShuttedDown = false;
                                   }
                                   finally
                                   {
                                       _callingNotifyReady = false;
                                   }
                               });}

        /// <summary>
        /// Example: a Ready notification has been queued but has not run yet, so
        /// _callingNotifyReady is false and _isAgentReady is still null; a Working notification at
        /// this point throws.
        /// </summary>
        private void NotifyWorking(AgentState agentState)
        {
            if (_isAgentShuttedDown)
                return;
            if (!_callingNotifyReady)
                if (!_isAgentReady.HasValue || !_isAgentReady.Value)
                    throw new InvalidOperationException(
                        "An agent working notification must not occur while agent is not ready.");

            _queue.Enqueue(() =>
                               {
                                   using (var proxy = _factory.Create<IControllerServiceChannel>())
                                   {
                                       proxy.Notify(agentState);
                                   }
                               });
        }

        /// <summary>
        /// Sent directly rather than queued, because the queue has just been cleared. A second call
        /// does nothing, and a controller error is only traced.
        /// </summary>
        private void NotifyShuttedDown(AgentState agentState)
        {
            if (_isAgentShuttedDown)
                return;

            _queue.Clear();

            _isAgentReady = false;
            _isAgentShuttedDown = true;

            try
            {
                using (var proxy = _factory.Create<IControllerServiceChannel>())
                {
                    proxy.Notify(agentState);
                }
            }
            catch (Exception error)
            {
                DiagContext.Runner.TraceError("Unable to notify shuttdown state. {0}", error);
            }
        }
    }
}
