using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Controller.Execution
{
  /// <summary>
  /// Represents data on an agent registered in the controller.
  /// </summary>
  internal abstract class AgentRegistration : IAgentRegistration
  {
    private readonly Guid _id;
    private AgentStatus _status;
    private string _agentVersion;
    private string _agentHost;
    private string _runnerMexEndpointAddress;
    private string _diagnosticMexEndpointAddress;
    private EndpointAddress _runnerMexEndpoint;
    private EndpointAddress _diagnosticMexEndpoint;
    private int _processorCount;
    private Guid[] _executingTasks;
    private string _metadata;
    private bool _isConsumable;

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentRegistration"/> class.
    /// </summary>
    /// <param name="id">Id of the new registration.</param>
    protected AgentRegistration(Guid id)
    {
      _id = id;
      // The constructor sets these fields directly rather than through the setters, so they are
      // never parsed here and both endpoint properties stay null until a subclass assigns an
      // address.
      _runnerMexEndpointAddress = string.Empty;
      _diagnosticMexEndpointAddress = string.Empty;
      _executingTasks = new Guid[0];
    }

    /// <summary>
    /// Gets id of the registered agent.
    /// </summary>
    public Guid Id
    {
      get { return _id; }
    }

    /// <summary>
    /// Gets or sets status of the registered agent.
    /// </summary>
    public AgentStatus Status
    {
      get { return _status; }
      protected set
      {
        // An unchanged value returns early, so Changed fires only on a real change.
        if (_status == value)
          return;
        _status = value;
        // IsConsumable is cached, so each input to it (status, version, metadata) recomputes it
        // before RaiseChanged, and handlers always read the current value.
        _isConsumable = IsAgentConsumable();
        RaiseChanged();
      }
    }

    /// <summary>
    /// Gets a version of the registered agent.
    /// </summary>
    public string AgentVersion
    {
      get { return _agentVersion; }
      protected set
      {
        if (_agentVersion == value)
          return;
        _agentVersion = value;
        _isConsumable = IsAgentConsumable();
        RaiseChanged();
      }
    }

    /// <summary>
    /// Gets or sets an agent host of the registered agent.
    /// </summary>
    public string AgentHost
    {
      get { return _agentHost; }
      set
      {
        if (_agentHost == value)
          return;
        _agentHost = value;
        RaiseChanged();
      }
    }

    /// <summary>
    /// Gets or sets runner MEX endpoint address.
    /// </summary>
    protected string RunnerMexEndpointAddress
    {
      get { return _runnerMexEndpointAddress; }
      set
      {
        if (_runnerMexEndpointAddress == value)
          return;
        _runnerMexEndpointAddress = value;
        _runnerMexEndpoint = EndpointAddressFromString(_runnerMexEndpointAddress);
        RaiseChanged();
      }
    }

    /// <summary>
    /// Gets or sets an endpoint for health monitoring.
    /// </summary>
    protected string DiagnosticMexEndpointAddress
    {
      get { return _diagnosticMexEndpointAddress; }
      set
      {
        if (_diagnosticMexEndpointAddress == value)
          return;
        _diagnosticMexEndpointAddress = value;
        _diagnosticMexEndpoint = EndpointAddressFromString(_diagnosticMexEndpointAddress);
        RaiseChanged();
      }
    }

    /// <summary>
    /// Gets an Endpoint address for runner health monitoring.
    /// </summary>    
    public EndpointAddress RunnerMexEndpoint
    {
      get { return _runnerMexEndpoint; }
    }

    /// <summary>
    /// Gets an Endpoint address for diagnostic health monitoring.
    /// </summary>    
    public EndpointAddress DiagnosticMexEndpoint
    {
      get { return _diagnosticMexEndpoint; }
    }

    /// <summary>
    /// Gets or sets host's available physical memory in Mb.
    /// </summary>   
    public ulong AvailablePhysicalMemory { get; protected set; }

    /// <summary>
    /// Gets or sets a host's CPU frequency.
    /// </summary>    
    public int CPUFrequency { get; protected set; }

    /// <summary>
    /// Gets or sets host's number of logical processors.
    /// </summary>
    public int ProcessorCount
    {
      get { return _processorCount; }
      protected set
      {
        if (_processorCount == value)
          return;
        _processorCount = value;
        RaiseChanged();
      }
    }

    /// <summary>
    /// Gets or sets id of the executing tasks.
    /// </summary>
    public Guid[] ExecutingTasks
    {
      get { return _executingTasks; }
      protected set
      {
        if (_executingTasks == value)
          return;
        // A null value is stored as an empty array, so readers never see null. Arrays are compared
        // by reference, so a new array with the same ids still raises Changed.
        _executingTasks = value ?? new Guid[0];
        RaiseChanged();
      }
    }

    /// <summary>
    /// Gets or sets extra metadata for the agent's registration.
    /// </summary>
    public string Metadata
    {
      get { return _metadata; }
      set
      {
        if (_metadata == value)
          return;
        _metadata = value;
        _isConsumable = IsAgentConsumable();
        RaiseChanged();
      }
    }

    /// <summary>
    /// Returns true if this is an agent that we can take work from.
    /// </summary>
    public bool IsConsumable
    {
      get { return _isConsumable; }
    }

    /// <summary>
    /// Fires when anything in this instance changes.
    /// </summary>
    public event Action<AgentRegistration> Changed;

    /// <summary>
    /// Fires Changed event.
    /// </summary>
    protected virtual void RaiseChanged()
    {
      // Handlers run synchronously on the thread that called the setter.
      if (Changed != null)
        Changed(this);
    }

    private bool IsAgentConsumable()
    {
      // IsConsumable is true only when metadata is non-empty, the status is Available or Busy, and
      // the agent's version string matches this assembly's version, ignoring case. A null agent
      // version never matches.
      var thisAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
      if (!string.IsNullOrEmpty(_metadata) &&
        (_status == AgentStatus.Available || _status == AgentStatus.Busy) &&
        thisAssemblyVersion.Equals(_agentVersion, StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// The address must be XML for a WS-Addressing 1.0 endpoint reference, not a bare URI. Text
    /// that does not parse as one makes the calling setter throw.
    /// </summary>
    private static EndpointAddress EndpointAddressFromString(string endpoint)
    {
      using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(endpoint)))
      using (var reader = XmlReader.Create(stream))
        return EndpointAddress.ReadFrom(AddressingVersion.WSAddressing10, reader);
    }
  }
}
