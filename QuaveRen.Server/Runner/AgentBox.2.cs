/*
 * Hosts the agent. Start builds one service container holding the metadata and state providers and
 * constructs the TeslaNb agent over it. It then opens a diagnostics WCF host (only when none is
 * configured) and the runner WCF host, both sharing one container extension, and starts the agent
 * last. Each stage runs inside a trace block; on failure it is traced, reported to the error
 * handler and rethrown. Stop tears down the agent, then the runner host, then the diagnostics
 * host, and nulls each field so a later Start begins fresh.
 */
namespace QuaveRen.Server.Runner
{
    using System;
    using System.Collections.Generic;
    using Diagnostics;
    using QuaveRen.Server.Remoting.Diagnostics;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using Servicing;
    using TeslaNb;
    using Resources;

    public sealed class AgentBox : IDisposable
    {
        private readonly AgentConfiguration _configuration;
        /// <summary>
        /// Created anew on each Start and shared by both hosts; Stop removes this same instance
        /// from each host's extensions.
        /// </summary>
        private ServiceContainerHostExtension _serviceContainerHostExtension;
        /// <summary>
        /// Holds a reference back to this box, so lookups read whichever hosts are currently set
        /// rather than a snapshot.
        /// </summary>
        private readonly MetadataProvider _metadataProvider;

        private ServiceHost _runnerServiceHost;
        private ServiceHost _diagnosticsServiceHost;
        /// <summary>
        /// Constructed before any host opens but started only after both hosts have opened, so a
        /// host failure rethrows before the agent runs.
        /// </summary>
        private TeslaNbAgent _teslaNbAgent;

        public AgentBox(AgentConfiguration configuration = null)
        {
            // A null configuration falls back to defaults, so _configuration is never null
            // afterwards.
            _configuration = configuration ?? new AgentConfiguration();
            _metadataProvider = new MetadataProvider(this);
        }

        public void Start()
        {
            // With this handler a start error is traced as an error twice: once inside
            // TraceStartError and once here.
            Start(message => DiagContext.Runner.TraceError(message));
        }

        public void Start(Action<string> errorHandler)
        {
            // Stopping first lets Start be called on a running box to restart it with fresh hosts
            // and a fresh container.
            Stop();

            var services = new ServiceContainer();
            services.Insert<RunnerMetadataProvider>(_metadataProvider);
            services.Insert(new StateProvider(_metadataProvider));

            using (new TraceBlock(DiagContext.Runner, SR.TeslaNbStarting, SR.TeslaNbStarted))
            {
                try
                {
                    _teslaNbAgent = new TeslaNbAgent(services.Get<StateProvider>(), services);
                }
                catch (Exception e)
                {
                    TraceStartError(SR.TeslaNbStartError, e, errorHandler);
                    throw;
                }
            }

            _serviceContainerHostExtension = new ServiceContainerHostExtension(services);

            // A diagnostics host is opened here only when the configuration names none; otherwise
            // the configured host is used for endpoint resolution.
            if (_configuration.DiagnosticsHost == null)
            {
                using (new TraceBlock(DiagContext.Runner, SR.DiagnosticHostStarting, SR.DiagnosticHostStarted))
                {
                    try
                    {
                        _diagnosticsServiceHost = new DiagnosticServiceHost(new ConfigurationProvider(new[] { typeof(DiagnosticsFixture) }));
                        _diagnosticsServiceHost.Extensions.Add(_serviceContainerHostExtension);
                        // Faults after opening are not rethrown; they are only traced and passed
                        // to the handler, which may be null.
                        _diagnosticsServiceHost.Faulted += (sender, args) =>
                        {
                            DiagContext.Runner.TraceError(SR.DiagnosticHostError);
                            errorHandler?.Invoke(SR.DiagnosticHostError);
                        };
                        _diagnosticsServiceHost.Open();
                    }
                    catch (Exception e)
                    {
                        TraceStartError(SR.DiagnosticHostStartError, e, errorHandler);
                        throw;
                    }
                }
            }

            using (new TraceBlock(DiagContext.Runner, SR.RunnerHostStarting, SR.RunnerHostStarted))
            {
                try
                {
                    _runnerServiceHost = new ServiceHost(typeof(QuaveRen.Server.Runner.Remoting.RunnerServiceImpl));
                    _runnerServiceHost.Extensions.Add(_serviceContainerHostExtension);
                    _runnerServiceHost.Extensions.Add(new RunnerServiceExtension());
                    _runnerServiceHost.Faulted += (sender, args) =>
                        {
                            DiagContext.Runner.TraceError(SR.RunnerHostError);
                            errorHandler?.Invoke(SR.RunnerHostError);
                        };
                    _runnerServiceHost.Open();
                }
                catch (Exception e)
                {
                    TraceStartError(SR.RunnerHostStartError, e, errorHandler);
                    throw;
                }
            }

            using (new TraceBlock(DiagContext.Runner, SR.TeslaNbStarting, SR.TeslaNbStarted))
            {
                try
                {
                    _teslaNbAgent.Start();
                }
                catch (Exception e)
                {
                    TraceStartError(SR.TeslaNbStartError, e, errorHandler);
                    throw;
                }
            }
        }

        public void Stop()
        {
            // Each teardown step is skipped when its field is null, so Stop on a never-started box
            // does nothing.
            if (_teslaNbAgent != null)
            {
                _teslaNbAgent.Stop();
                _teslaNbAgent = null;
                DiagContext.Runner.TraceVerbose(SR.TeslaNbStopped);
            }

            if (_runnerServiceHost != null)
            {
                _runnerServiceHost.Close();
                _runnerServiceHost.Extensions.Remove(_runnerServiceHost.Extensions.Find<RunnerServiceExtension>());
                _runnerServiceHost.Extensions.Remove(_serviceContainerHostExtension);
                _runnerServiceHost = null;

                DiagContext.Runner.TraceVerbose(SR.RunnerHostStopped);
            }

            if (_diagnosticsServiceHost != null)
            {
                _diagnosticsServiceHost.Close();
                _diagnosticsServiceHost.Extensions.Remove(_serviceContainerHostExtension);
                _diagnosticsServiceHost = null;
                DiagContext.Runner.TraceVerbose(SR.DiagnosticHostStopped);
            }
        }

        public static AgentBox StartAgent(AgentConfiguration configuration)
        {
            var box = new AgentBox(configuration);
            // If Start throws, the exception propagates and no box is returned to the caller.
            box.Start();
            return box;
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Formats message with e.Message as its argument and traces the stack trace. It also
        /// traces one level of inner exception details at information level. It then hands the same
        /// formatted text to the handler if there is one.
        /// </summary>
        private static void TraceStartError(string message, Exception e, Action<string> errorHandler)
        {
            DiagContext.Runner.TraceError(string.Format(message, e.Message));

            DiagContext.Runner.TraceInformation(string.Format(SR.StackTrace, Environment.NewLine + e.StackTrace));

            if (e.InnerException != null)
            {
                DiagContext.Runner.TraceInformation(string.Format(SR.InnerException, Environment.NewLine + e.InnerException.Message));
                DiagContext.Runner.TraceInformation(string.Format(SR.InnerStackTrace, Environment.NewLine + e.InnerException.StackTrace));
            }

            errorHandler?.Invoke(string.Format(message, e.Message));
        }

        private class MetadataProvider : RunnerMetadataProvider
        {
            private readonly AgentBox _runner;

            public MetadataProvider(AgentBox runner)
            {
                _runner = runner;
            }

            public override EndpointAddress Resolve(Service service)
            {
                switch (service)
                {
                    case Service.Diagnostics:
                        // Prefers the locally opened diagnostics host and falls back to the
                        // configured one when none was opened.
                        return Resolve(_runner._diagnosticsServiceHost ?? _runner._configuration.DiagnosticsHost);
                    case Service.Runner:
                        return Resolve(_runner._runnerServiceHost);
                    default:
                        // Any enum value other than the two defined members throws.
                        throw new NotImplementedException();
                }
            }

            private static EndpointAddress Resolve(ServiceHost host)
            {
                // Returns the address of the host's IMetadataExchange endpoint, or null when the
                // host has no such endpoint.
                var endpoint = host.Description.Endpoints.Find(typeof(IMetadataExchange));
                return endpoint == null ? null : endpoint.Address;
            }
        }
    }
}
