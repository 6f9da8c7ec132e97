/*
 * Hosts two WCF services, a diagnostics host and a runner host, and hands both the same service
 * container so that code behind either host can look up the endpoint addresses of both. Start
 * first tears down any earlier hosts through Stop, wraps a metadata provider in a new container,
 * then opens the diagnostics host and only after it the runner host. Faults and start failures are
 * traced and passed to the optional error callback. Stop closes the hosts in reverse order and
 * clears the fields that the metadata provider reads whenever it resolves an address.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Remoting.Diagnostics;
using QuaveRen.Server.Runner;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Agent
{
  internal sealed class ServiceRunner
  {
    /// <summary>
    /// Receives a ready-to-show message for a host failure; Start accepts null, and then errors are
    /// only traced.
    /// </summary>
    public delegate void ErrorHandler(string message);

    private ServiceContainerHostExtension _serviceContainerHostExtension;
    private readonly MetadataProvider _metadataProvider;
    private ServiceHost _runnerServiceHost;
    private ServiceHost _diagnosticsServiceHost;

    public ServiceRunner()
    {
      // The provider keeps this runner rather than the hosts, so it sees whichever hosts the
      // fields hold at the moment Resolve is called.
      _metadataProvider = new MetadataProvider(this);
    }

    public void Start(ErrorHandler errorHandler)
    {
      // A second Start closes the hosts from the first one before new ones are built.
      Stop();

      var serviceContainer = new ServiceContainer();
      serviceContainer.Insert<RunnerMetadataProvider>(_metadataProvider);

      // This one extension instance is added to both hosts, so both share the same container and
      // provider.
      _serviceContainerHostExtension = new ServiceContainerHostExtension(serviceContainer);
      using (new TraceBlock(DiagContext.Runner, SR.DiagnosticHostStarting, SR.DiagnosticHostStarted))
      {
        try
        {
          _diagnosticsServiceHost = new DiagnosticServiceHost(new ConfigurationProvider(typeof(DiagnosticsFixture)));
          _diagnosticsServiceHost.Extensions.Add(_serviceContainerHostExtension);
          // Fires only if the host faults after opening; it reports the fault but leaves the host
          // as it is.
          _diagnosticsServiceHost.Faulted += (sender, args) =>
          {
            DiagContext.Runner.TraceError(SR.DiagnosticHostError);

            if (errorHandler != null)
              errorHandler(SR.DiagnosticHostError);
          };
          _diagnosticsServiceHost.Open();
        }
        catch (Exception e)
        {
          DiagContext.Runner.TraceError(SR.DiagnosticHostStartError, e.Message);
          DiagContext.Runner.TraceInformation(SR.StackTrace, Environment.NewLine + e.StackTrace);
          if (e.InnerException != null)
          {
            DiagContext.Runner.TraceInformation(SR.InnerException, Environment.NewLine + e.InnerException.Message);
            DiagContext.Runner.TraceInformation(SR.InnerStackTrace, Environment.NewLine + e.InnerException.StackTrace);
          }
          if (errorHandler != null)
            errorHandler(string.Format(SR.DiagnosticHostStartError, e.Message));

          // Rethrowing here means the runner host is never built when the diagnostics host fails
          // to open.
          throw;
        }
      }

      using (new TraceBlock(DiagContext.Runner, SR.RunnerHostStarting, SR.RunnerHostStarted))
      {
        try
        {
          _runnerServiceHost = new ServiceHost(typeof(RunnerServiceImpl));

          _runnerServiceHost.Extensions.Add(_serviceContainerHostExtension);
          _runnerServiceHost.Extensions.Add(new RunnerServiceExtension());

          _runnerServiceHost.Faulted += (sender, args) =>
          {
            DiagContext.Runner.TraceError(SR.RunnerHostError);

            if (errorHandler != null)
              errorHandler(SR.RunnerHostError);
          };
          _runnerServiceHost.Open();
        }
        catch (Exception e)
        {
          DiagContext.Runner.TraceError(SR.RunnerHostStartError, e.Message);
          DiagContext.Runner.TraceInformation(SR.StackTrace, Environment.NewLine + e.StackTrace);
          if (e.InnerException != null)
          {
            DiagContext.Runner.TraceInformation(SR.InnerException, Environment.NewLine + e.InnerException.Message);
            DiagContext.Runner.TraceInformation(SR.InnerStackTrace, Environment.NewLine + e.InnerException.StackTrace);
          }
          if (errorHandler != null)
            errorHandler(string.Format(SR.RunnerHostStartError, e.Message));

          // By now the diagnostics host is already open and stays open; the caller has to call
          // Stop to close it.
          throw;
        }
      }
    }

    /// <summary>
    /// Each host is handled only while its field is set, so calling Stop before Start, or twice,
    /// does no extra work.
    /// </summary>
    public void Stop()
    {
      if (_runnerServiceHost != null)
      {
        // Each host is closed before its extensions are removed. A host that was built but failed
        // to open is aborted here instead, since Close would throw on it.
        if (_runnerServiceHost.State == CommunicationState.Faulted)
          _runnerServiceHost.Abort();
        else
          _runnerServiceHost.Close();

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

    private class MetadataProvider : RunnerMetadataProvider
    {
      private readonly ServiceRunner _runner;

      public MetadataProvider(ServiceRunner runner)
      {
        _runner = runner;
      }

      public override EndpointAddress Resolve(Service service)
      {
        switch (service)
        {
          case Service.Runner:
            return Resolve(_runner._runnerServiceHost);
          case Service.Diagnostics:
            return Resolve(_runner._diagnosticsServiceHost);

          default:
            // Only the two known enum members map to a host; any other value is rejected.
            throw new ArgumentOutOfRangeException("service");
        }
      }

      /// <summary>
      /// Returns null when the host description has no metadata exchange endpoint, so callers must
      /// handle a missing address.
      /// </summary>
      private static EndpointAddress Resolve(ServiceHost host)
      {
        var metadataEndpoint = host.Description.Endpoints.Find(typeof(IMetadataExchange));
        if (metadataEndpoint == null)
          return null;

        return metadataEndpoint.Address;
      }
    }
  }
}
