/*
 * Runs an agent made of a TeslaNb agent and two WCF service hosts, one for diagnostics and one for
 * the runner, which share one service container through a single host extension. Start first stops
 * whatever is running and builds the container around the metadata provider and a StateProvider.
 * It then constructs the agent, opens the diagnostics host unless the configuration supplies one,
 * opens the runner host, and only then starts the agent. Stop tears down the agent, then the
 * runner host, then the diagnostics host. A failure at any start step is traced, passed to the
 * error handler and rethrown.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;

using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Runner.Resources;

namespace QuaveRen.Server.Runner
{
    using Diagnostics = QuaveRen.Server.Diagnostics;

    /// <summary>
    /// Represents agent configuration.
    /// </summary>
    public sealed class AgentConfiguration
    {
        /// <summary>
        /// Diagnostics host.
        /// </summary>
        public ServiceHost DiagnosticsHost { get; set; }
    }

    /// <summary>
    /// Represent agent container.
    /// </summary>
    public sealed class AgentBox : IDisposable
    {
        /// <summary>
        /// Answers metadata queries by looking up the metadata-exchange endpoint of the box's
        /// current hosts; it reads the box's fields at call time, so its results follow Start and
        /// Stop.
        /// </summary>
        private class MetadataProvider : RunnerMetadataProvider
        {
            private readonly AgentBox _runner;

            public MetadataProvider(AgentBox runner)
            {
                _runner = runner;
            }

            /// <summary>
            /// The chosen host must exist, so this is for use after Start has created it; for
            /// diagnostics, a host this box made wins over one from the configuration. Any other
            /// Service value throws NotImplementedException.
            /// </summary>
            public override EndpointAddress Resolve(Service service)
            {
                switch (service)
                {
                    case Service.Runner:
                        return Resolve(_runner._runnerServiceHost);

                    case Service.Diagnostics:
                        return Resolve(_runner._diagnosticsServiceHost ?? _runner._configuration.DiagnosticsHost);

                    default:
                        throw new NotImplementedException();
                }
            }

            private static EndpointAddress Resolve(ServiceHost host)
            {
                // Finds the endpoint whose contract is IMetadataExchange; a host without one
                // yields null rather than an exception.
                var endpoint = host.Description.Endpoints.Find(typeof (IMetadataExchange));
                return endpoint != null ? endpoint.Address : null;
            }
        }

        /// <summary>
        /// Never null, because the constructor substitutes an empty configuration.
        /// </summary>
        private readonly AgentConfiguration _configuration;
        /// <summary>
        /// Created anew on each Start and added to both hosts, so both see the same service
        /// container; Stop detaches it.
        /// </summary>
        private ServiceContainerHostExtension _serviceContainerHostExtension;

        private readonly MetadataProvider _metadataProvider;

        private ServiceHost _runnerServiceHost;
        /// <summary>
        /// Only set when this box creates its own diagnostics host; a host from the configuration
        /// is used only for metadata lookup and is never opened, closed or given extensions here.
        /// </summary>
        private ServiceHost _diagnosticsServiceHost;

        private TeslaNb.TeslaNbAgent _teslaNbAgent;
        
        public AgentBox(AgentConfiguration configuration = null)
        {
            _configuration = configuration ?? new AgentConfiguration();
            _metadataProvider = new MetadataProvider(this);
        }

        /// <summary>
        /// Start all agent services.
        /// </summary>
        public void Start()
        {
            // The default handler sends start and host-fault messages to the runner trace as
            // errors.
            Start(message => DiagContext.Runner.TraceError(message));
        }

        /// <summary>
        /// Start all agent services.
        /// </summary>
        public void Start(Action<string> errorHandler)
        {
            // Stopping first lets Start be called again: the previous agent and hosts are released
            // before new ones replace them in the fields.
            Stop();

            var services = new ServiceContainer();
            // Inserted under its base type RunnerMetadataProvider, and the StateProvider wraps the
            // same instance.
            services.Insert((RunnerMetadataProvider)_metadataProvider);
            services.Insert(new StateProvider(_metadataProvider));
            
            using (new Diagnostics.TraceBlock(DiagContext.Runner, SR.TeslaNbStarting, SR.TeslaNbStarted))
            {
                try
                {
                    // The agent is only constructed here; it is started at the end, after both
                    // hosts are open.
                    _teslaNbAgent = new TeslaNb.TeslaNbAgent(services.Get<StateProvider>(), services);
                }
                catch (Exception ex)
                {
                    // After tracing and reporting, the original exception is rethrown; anything
                    // already stored in fields stays there until Stop or Dispose.
                    TraceStartError(SR.TeslaNbStartError, ex, errorHandler);
                    throw;
                }
            }

            _serviceContainerHostExtension = new ServiceContainerHostExtension(services);

            if (_configuration.DiagnosticsHost == null)
            {
                using (new Diagnostics.TraceBlock(DiagContext.Runner, SR.DiagnosticHostStarting, SR.DiagnosticHostStarted))
                {
                    try
                    {
                        _diagnosticsServiceHost = new DiagnosticServiceHost(new ConfigurationProvider(new[] { typeof(DiagnosticsFixture) }));
                        _diagnosticsServiceHost.Extensions.Add(_serviceContainerHostExtension);

                        // errorHandler may be null, so it is checked each time a fault is raised.
                        _diagnosticsServiceHost.Faulted += (sender, args) =>
                        {
                            DiagContext.Runner.TraceError(SR.DiagnosticHostError);
                            if (errorHandler != null)
                                errorHandler(SR.DiagnosticHostError);
                        };

                        // The extension and Faulted handler are attached before Open so they apply
                        // from the moment the host opens.
                        _diagnosticsServiceHost.Open();
                    }
                    catch (Exception ex)
                    {
                        TraceStartError(SR.DiagnosticHostStartError, ex, errorHandler);
                        throw;
                    }
                }
            }
   
            using (new Diagnostics.TraceBlock(DiagContext.Runner, SR.RunnerHostStarting, SR.RunnerHostStarted))
            {
                try
                {
                    _runnerServiceHost = new ServiceHost(typeof (RunnerServiceImpl));
                    _runnerServiceHost.Extensions.Add(_serviceContainerHostExtension);
                    // A new RunnerServiceExtension is added on each Start; Stop finds it by type
                    // and removes it.
                    _runnerServiceHost.Extensions.Add(new RunnerServiceExtension());

                    _runnerServiceHost.Faulted += (sender, args) =>
                    {
                        DiagContext.Runner.TraceError(SR.RunnerHostError);
                        if (errorHandler != null)
                            errorHandler(SR.RunnerHostError);
                    };
                  
                    _runnerServiceHost.Open();
                }
                catch (Exception ex)
                {
                    TraceStartError(SR.RunnerHostStartError, ex, errorHandler);
                    throw;
                }
            }

            using (new Diagnostics.TraceBlock(DiagContext.Runner, SR.TeslaNbStarting, SR.TeslaNbStarted))
            {
                try
                {
                    _teslaNbAgent.Start();
                }
                catch (Exception ex)
                {
                    TraceStartError(SR.TeslaNbStartError, ex, errorHandler);
                    throw;
                }
            }
        }

        /// <summary>
        /// Stop all agent services.
        /// </summary>
        public void Stop()
        {
            if (_teslaNbAgent != null)
            {
                _teslaNbAgent.Stop();
                _teslaNbAgent = null;

                DiagContext.Runner.TraceVerbose(SR.TeslaNbStopped);
            }

            if (_runnerServiceHost != null)
            {
                // A faulted host cannot be closed gracefully, so it is aborted; hosts in any other
                // state are closed normally.
                if (_runnerServiceHost.State == CommunicationState.Faulted)
                    _runnerServiceHost.Abort();
                else
                    _runnerServiceHost.Close();
                // Extensions are detached after the host is shut so the old host no longer holds
                // the shared container.
                _runnerServiceHost.Extensions.Remove(_runnerServiceHost.Extensions.Find<RunnerServiceExtension>());
                _runnerServiceHost.Extensions.Remove(_serviceContainerHostExtension);
                _runnerServiceHost = null;

                DiagContext.Runner.TraceVerbose(SR.RunnerHostStopped);
            }

            if (_diagnosticsServiceHost != null)
            {
                if (_diagnosticsServiceHost.State == CommunicationState.Faulted)
                    _diagnosticsServiceHost.Abort();
                else
                    _diagnosticsServiceHost.Close();
                _diagnosticsServiceHost.Extensions.Remove(_serviceContainerHostExtension);
                _diagnosticsServiceHost = null;

                DiagContext.Runner.TraceVerbose(SR.DiagnosticHostStopped);
            }
        }

        /// <summary>
        /// If Start throws, the exception propagates and the box is not returned.
        /// </summary>
        public static AgentBox StartAgent(AgentConfiguration configuration)
        {
            var box = new AgentBox(configuration);
            box.Start();
            
            return box;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// message is a format string whose {0} gets the exception message, e.g. "Start failed:
        /// {0}" with "port in use" gives "Start failed: port in use", which goes to the error trace
        /// and the handler; the stack trace and one level of inner exception go only to the
        /// information trace.
        /// </summary>
        private static void TraceStartError(string message, Exception e, Action<string> errorHandler)
        {
            DiagContext.Runner.TraceError(String.Format(message, e.Message));

            DiagContext.Runner.TraceInformation(String.Format(SR.StackTrace, Environment.NewLine + e.StackTrace));

            if (e.InnerException != null)
            {
                DiagContext.Runner.TraceInformation(String.Format(SR.InnerException, Environment.NewLine + e.InnerException.Message));
                DiagContext.Runner.TraceInformation(String.Format(SR.InnerStackTrace, Environment.NewLine + e.InnerException.StackTrace));
            }

            if (errorHandler != null)
                errorHandler(String.Format(message, e.Message));
        }
    }
}
