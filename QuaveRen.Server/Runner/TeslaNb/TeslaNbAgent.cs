/*
 * Owns the agent's Akka actor system and two services built on it, an AgentStateNotifier and a
 * ChunkTrackerFacade, which are inserted into the shared service container. Construction creates
 * the system and registers the services. Start announces readiness and then creates the
 * WorkerSupervisor. Remoting failures seen by an event-stream watcher trigger Restart, which stops
 * everything, rebuilds the system and services, and calls Start again. StopAsync undoes the steps
 * in reverse: it takes the services out of the container, sends the shut-down notice, then
 * disposes and terminates the system.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Servicing;
using Akka.Actor;
using Akka.Configuration;
using Akka.Configuration.Hocon;
using Akka.Remote;
using Settings = QuaveRen.Server.Runner.Resources.Settings;

namespace QuaveRen.Server.Runner.TeslaNb
{
    /// <summary>
    /// Aggragates all akka specific stuff:
    /// Starts actor system, supervises worker actors, provides basic communication for worker (AgentStateNotifier, ChunkTrackerFacade)
    /// </summary>
    class TeslaNbAgent : IDisposable
    {
        private readonly IServiceContainer _site;
        /// <summary>
        /// Holds the scheme and authority of the master path, used to select the remote agent
        /// watcher and chunk tracker.
        /// </summary>
        private readonly string _baseActorPath;
        private readonly StateProvider _stateProvider;
        private ActorSystem _actorSystem;
        private AgentStateNotifier _agentStateNotifier;
        private ChunkTrackerFacade _chunkTrackerFacade;
        private bool _isRestarting;

        public TeslaNbAgent(StateProvider stateProvider, IServiceContainer site)
        {
            if (stateProvider == null)
                throw new ArgumentNullException("stateProvider");

            if (site == null)
                throw new ArgumentNullException("site");

            _stateProvider = stateProvider;
            _site = site;

            var masterPath = Settings.ControllerMasterPath;
            if (string.IsNullOrEmpty(masterPath))
            {
                throw new Exception("Master actor path was not provided");
            }

            _baseActorPath = (new Uri(masterPath, UriKind.Absolute)).GetLeftPart(UriPartial.Authority);

            InitActorSystem();
            RegisterServices();
        }

        public void Start()
        {
            // _actorSystem is null only after StopAsync, because the constructor and Restart leave
            // it set, so in those cases Start skips this block.
            if (_actorSystem == null)
            {
                InitActorSystem();
                RegisterServices();
            }

            // The continuation runs whether the notification completed or faulted, and by then any
            // registration has already stored Settings.AgentId for the workers.
            _agentStateNotifier.NotifyReady().ContinueWith(OnReadyNotified);
        }

        public void Stop()
        {
            // Blocks the caller, and a failure surfaces wrapped in an AggregateException from
            // Wait.
            StopAsync().Wait();
        }

        public async Task StopAsync()
        {
            // Services leave the container first so nothing picks up instances that are about to
            // stop.
            UnregisterServices();

            if (_agentStateNotifier != null)
            {
                // The shut-down notice is sent before the system goes away because the ask needs
                // the system running.
                await _agentStateNotifier.NotifyShutDown();
                _agentStateNotifier = null;
            }

            if (_actorSystem != null)
            {
                _actorSystem.Dispose();
                await _actorSystem.Terminate();
                _actorSystem = null;
            }

            _chunkTrackerFacade = null;
        }

        private void Restart()
        {
            // Several remoting events can report the same failure, and only the first one starts a
            // restart. The flag is cleared once the start has succeeded or failed.
            if (_isRestarting)
                return;
            
            _isRestarting = true;
            StopAsync().ContinueWith(t =>
            {
                DiagContext.Runner.TraceInformation("Actor system was stopped, do restart");
                try
                {
                    InitActorSystem();
                    RegisterServices();
                    // Start finds the system already built here, so it only sends the ready notice
                    // and creates a new supervisor.
                    Start();
                    _isRestarting = false;
                }
                catch (Exception e)
                {
                    // If an OutOfMemoryException appears anywhere in the failure, the process ends
                    // before the error is logged.
                    HandleOutOfMemoryException(e);
                    DiagContext.Runner.TraceError("Failed to restart the actor system: " + e);
                    _isRestarting = false;
                    throw;
                }
                DiagContext.Runner.TraceInformation("Actor system was started");
            });
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Receives remoting events from the event stream and calls the restart callback for
        /// disconnections, quarantines and remoting errors.
        /// </summary>
        private class AssociationErrorWatcher : ReceiveActor
        {
            public AssociationErrorWatcher(Action onQuarantined)
            {
                Receive<DisassociatedEvent>(
                    disassociatedEvent =>
                    {
                        DiagContext.Runner.TraceError("The master system has disconnected, will restart the actor system: " + disassociatedEvent);
                        onQuarantined();
                    });

                Receive<AssociationErrorEvent>(errorEvent =>
                {
                    // An association error causes a restart only when its cause says the remote
                    // side quarantined this system, and other association errors are only logged.
                    if (errorEvent.Cause != null && errorEvent.Cause.Message.Contains("The remote system has quarantined this system"))
                    {
                        DiagContext.Runner.TraceError("Detected quarantined by master state, will restart the actor system: " + errorEvent.Cause);
                        onQuarantined();
                    }
                    else
                    {
                        DiagContext.Runner.TraceError("The association error event was occured: " + errorEvent.Cause);
                    }
                });

                Receive<QuarantinedEvent>(quarantinedEvent =>
                {
                    DiagContext.Runner.TraceError("Master system was quarantined, will restart the actor system: " + quarantinedEvent);
                    onQuarantined();
                });

                Receive<RemotingErrorEvent>(remotingErrorEvent =>
                {
                    DiagContext.Runner.TraceError("RemotingErrorEvent: " + remotingErrorEvent.Cause);
                    onQuarantined();
                });
            }
        }

        private void InitActorSystem()
        {
            var configSection = ConfigurationManager.GetSection("akka") as AkkaConfigurationSection;
            // The app config's akka section is used as the fallback behind an empty config, so all
            // settings come from that section.
            var config = ConfigurationFactory.Empty.WithFallback(configSection.AkkaConfig);

            _actorSystem = ActorSystem.Create("ARS-Runner-System", config);
            // The notifier builds each state by asking the state provider to collect it for the
            // given status.
            _agentStateNotifier = new AgentStateNotifier(ArsActors.SelectAgentWatcher(_actorSystem, _baseActorPath), a => _stateProvider.Collect(a));
            _chunkTrackerFacade = new ChunkTrackerFacade(_actorSystem, _baseActorPath);

            // A new watcher is created in every new system, so the subscriptions below are rebuilt
            // after each restart.
            var associationErrorWatcherProps = Props.Create(() => new AssociationErrorWatcher(() => Restart()));
            var associationErrorWatcher = _actorSystem.ActorOf(associationErrorWatcherProps);
            _actorSystem.EventStream.Subscribe(associationErrorWatcher, typeof(AssociationErrorEvent));
            _actorSystem.EventStream.Subscribe(associationErrorWatcher, typeof(QuarantinedEvent));
            _actorSystem.EventStream.Subscribe(associationErrorWatcher, typeof(DisassociatedEvent));
            _actorSystem.EventStream.Subscribe(associationErrorWatcher, typeof(RemotingErrorEvent));
        }

        private void RegisterServices()
        {
            // Inserts the current instances, which after a restart are the newly built ones.
            _site.Insert(_agentStateNotifier);
            _site.Insert(_chunkTrackerFacade);
        }
        
        private void UnregisterServices()
        {
            _site.Remove<AgentStateNotifier>();
            _site.Remove<ChunkTrackerFacade>();
        }

        private static void HandleOutOfMemoryException(Exception e)
        {
            if (e is OutOfMemoryException)
            {
                DiagContext.Runner.TraceInformation("The OutOfMemoryException was thrown during the start actor system: " + e.Message);
                // Environment.Exit(-1) ends the process, so no later step of this method or its
                // callers runs.
                Environment.Exit(-1);
            }
            // Aggregate and nested exceptions are searched recursively, so an OutOfMemoryException
            // wrapped by tasks is still found.
            var exception = e as AggregateException;
            if (exception != null)
            {
                foreach (var innerException in exception.InnerExceptions)
                {
                    HandleOutOfMemoryException(innerException);
                }
            }
            if (e.InnerException != null)
            {
                HandleOutOfMemoryException(e.InnerException);
            }
        }

        private void OnReadyNotified(Task t)
        {
            DiagContext.Runner.TraceInformation("Creating WorkerSupervisor");
            // The supervisor gets the full master path rather than the base path, and each call
            // creates another top-level supervisor.
            _actorSystem.ActorOf(Props.Create(() => new WorkerSupervisor(_site, Settings.ControllerMasterPath)));
        }
    }
}
