/*
 * Hosts three WCF services in the order storage, diagnostics, controller, and all three share one
 * service container through a single host extension. Start first tears down any hosts left from an
 * earlier run, then opens each host inside a trace block. If a host fails to open, the error is
 * traced with its stack and any inner exception, passed to the optional error callback and
 * rethrown, so later hosts are never created. Stop closes or aborts whichever hosts exist and
 * clears their fields, so it can be called repeatedly, and Start relies on this to restart.
 */
using QuaveRen.Server.Controller;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using System;
using System.ServiceModel;

namespace QuaveRen.Server.Host
{
    sealed class ServiceRunner
    {
        /// <summary>
        /// One extension wrapping the container built in Start. It is added to every host so all
        /// services resolve from the same container, and Stop removes it from the controller and
        /// diagnostics hosts.
        /// </summary>
        ServiceContainerHostExtension _serviceContainerHostExtension;
        /// <summary>
        /// Each host field is null until Start assigns it and becomes null again once Stop handles
        /// it; Stop uses null to skip hosts that were never started.
        /// </summary>
        private ServiceHost _storageServiceHost;
        private ServiceHost _controllerServiceHost;
        private ServiceHost _diagnosticsServiceHost;

        /// <summary>
        /// errorHandler may be null. It receives a formatted message when a host fails to open, and
        /// a plain error message if a host faults later. Hosts opened before a failing one stay
        /// open after the exception, and calling Stop closes them.
        /// </summary>
        public void Start(Action<string> errorHandler)
        {
            // Closes hosts left by an earlier Start, so repeated calls do not leave old hosts
            // listening.
            Stop();

            // A fresh container is built on every start, so state held in a previous run's
            // container is not carried over.
            var container = new ServiceContainer();
            _serviceContainerHostExtension = new ServiceContainerHostExtension(container);

            using (new TraceBlock(DiagContext.Storage, SR.StorageHostStarting, SR.StorageHostStarted))
            {
                try
                {
                    // The field is set before Open, so if Open throws, Stop still finds this host
                    // and closes or aborts it.
                    _storageServiceHost = new ServiceHost(typeof(StorageServiceImpl));
                    _storageServiceHost.Extensions.Add(_serviceContainerHostExtension);
                    _storageServiceHost.Extensions.Add(new StorageServiceExtension());
                    // Runs if the host later enters the Faulted state. It only traces and reports
                    // the fault and does not restart the host.
                    _storageServiceHost.Faulted += ((sender, args) =>
                    {
                        DiagContext.Storage.TraceError(SR.StorageHostError);
                        if (errorHandler != null)
                        {
                            errorHandler(SR.StorageHostError);
                        }
                    });
                    _storageServiceHost.Open();
                }
                catch (Exception ex)
                {
                    DiagContext.Storage.TraceError(SR.StorageHostStartError, ex.Message);
                    DiagContext.Storage.TraceInformation(SR.StackTrace, Environment.NewLine + ex.StackTrace);
                    if (ex.InnerException != null)
                    {
                        DiagContext.Storage.TraceInformation(SR.InnerException, Environment.NewLine + ex.InnerException.Message);
                        DiagContext.Storage.TraceInformation(SR.InnerStackTrace, Environment.NewLine + ex.InnerException.StackTrace);
                    }
                    if (errorHandler != null)
                    {
                        errorHandler(String.Format(SR.StorageHostStartError, ex.Message));
                    }
                    // Rethrowing ends Start here, so the diagnostics and controller hosts are not
                    // created when storage fails.
                    throw;
                }
            }

            using (new TraceBlock(DiagContext.Controller, SR.DiagnosticHostStarting, SR.DiagnosticHostStarted))
            {
                try
                {
                    // Built from a configuration provider listing the controller and storage
                    // diagnostics fixture types. Unlike the other two hosts, it gets only the
                    // shared container extension.
                    _diagnosticsServiceHost = new DiagnosticServiceHost(new ConfigurationProvider(new Type[]
                    {
                        typeof(QuaveRen.Server.Controller.DiagnosticsFixture),
                        typeof(QuaveRen.Server.Storage.DiagnosticsFixture)
                    }));
                    _diagnosticsServiceHost.Extensions.Add(_serviceContainerHostExtension);
                    _diagnosticsServiceHost.Faulted += ((sender, args) =>
                    {
                        DiagContext.Controller.TraceError(SR.DiagnosticHostError);
                        if (errorHandler != null)
                        {
                            errorHandler(SR.DiagnosticHostError);
                        }
                    });
                    _diagnosticsServiceHost.Open();
                }
                catch (Exception ex)
                {
                    DiagContext.Controller.TraceError(SR.DiagnosticHostStartError, ex.Message);
                    DiagContext.Controller.TraceInformation(SR.StackTrace, Environment.NewLine + ex.StackTrace);
                    if (ex.InnerException != null)
                    {
                        DiagContext.Controller.TraceInformation(SR.InnerException, Environment.NewLine + ex.InnerException.Message);
                        DiagContext.Controller.TraceInformation(SR.InnerStackTrace, Environment.NewLine + ex.InnerException.StackTrace);
                    }
                    if (errorHandler != null)
                    {
                        errorHandler(String.Format(SR.DiagnosticHostStartError, ex.Message));
                    }
                    // A failure here leaves the storage host open and the controller host
                    // unstarted.
                    throw;
                }
            }

            using (new TraceBlock(DiagContext.Controller, SR.ControllerHostStarting, SR.ControllerHostStarted))
            {
                try
                {
                    // Opened last, and it gets its own controller extension in addition to the
                    // shared one.
                    _controllerServiceHost = new ServiceHost(typeof(QuaveRen.Server.Controller.Remoting.ControllerServiceImpl));
                    _controllerServiceHost.Extensions.Add(_serviceContainerHostExtension);
                    _controllerServiceHost.Extensions.Add(new ControllerServiceExtension());
                    _controllerServiceHost.Faulted += ((sender, args) =>
                    {
                        DiagContext.Controller.TraceError(SR.ControllerHostError);
                        if (errorHandler != null)
                        {
                            errorHandler(SR.ControllerHostError);
                        }
                    });
                    _controllerServiceHost.Open();
                }
                catch (Exception ex)
                {
                    DiagContext.Controller.TraceError(SR.ControllerHostStartError, ex.Message);
                    DiagContext.Controller.TraceInformation(SR.StackTrace, Environment.NewLine + ex.StackTrace);
                    if (ex.InnerException != null)
                    {
                        DiagContext.Runner.TraceInformation(SR.InnerException, Environment.NewLine + ex.InnerException.Message);
                        DiagContext.Runner.TraceInformation(SR.InnerStackTrace, Environment.NewLine + ex.InnerException.StackTrace);
                    }
                    if (errorHandler != null)
                    {
                        errorHandler(String.Format(SR.ControllerHostStartError, ex.Message));
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Stops hosts in the order storage, controller, diagnostics, which is not the reverse of
        /// the start order. Each host is checked for null, so Stop works after a partial Start and
        /// when nothing was started.
        /// </summary>
        public void Stop()
        {
            if (_storageServiceHost != null)
            {
                // A faulted communication object cannot be closed gracefully, because Close throws
                // on it, so it is aborted instead.
                if (_storageServiceHost.State == CommunicationState.Faulted)
                {
                    _storageServiceHost.Abort();
                }
                else
                {
                    _storageServiceHost.Close();
                }
                // Disposes the host's singleton service object when one exists and implements
                // IDisposable.
                if (_storageServiceHost.SingletonInstance != null)
                {
                    var instance = _storageServiceHost.SingletonInstance as IDisposable;
                    if (instance != null)
                    {
                        instance.Dispose();
                    }
                }
                _storageServiceHost = null;

                DiagContext.Storage.TraceVerbose("A storage service was stopped.");
            }

            if (_controllerServiceHost != null)
            {
                if (_controllerServiceHost.State == CommunicationState.Faulted)
                {
                    _controllerServiceHost.Abort();
                }
                else
                {
                    _controllerServiceHost.Close();
                }
                // Removing both extensions detaches this host from the shared container before the
                // reference is dropped.
                _controllerServiceHost.Extensions.Remove(_controllerServiceHost.Extensions.Find<ControllerServiceExtension>());
                _controllerServiceHost.Extensions.Remove(_serviceContainerHostExtension);
                _controllerServiceHost = null;

                DiagContext.Controller.TraceVerbose(SR.ControllerHostStopped);
            }

            if (_diagnosticsServiceHost != null)
            {
                if (_diagnosticsServiceHost.State == CommunicationState.Faulted)
                {
                    _diagnosticsServiceHost.Abort();
                }
                else
                {
                    _diagnosticsServiceHost.Close();
                }
                // Only the shared extension is removed here, since it is the only extension Start
                // adds to this host.
                _diagnosticsServiceHost.Extensions.Remove(_serviceContainerHostExtension);
                _diagnosticsServiceHost = null;

                DiagContext.Controller.TraceVerbose(SR.DiagnosticHostStopped);
            }
        }
    }
}
