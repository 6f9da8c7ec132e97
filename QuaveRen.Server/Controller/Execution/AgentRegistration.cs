/*
 * Holds one agent's registration state for the controller and tells listeners when it changes.
 * Derived classes assign values through the protected setters, and each setter compares against
 * the stored value, stores it, refreshes any dependent field and then calls the virtual
 * RaiseChanged, which by default raises Changed. The two endpoint address strings are kept
 * alongside EndpointAddress objects parsed from them, so readers get a ready endpoint while the
 * raw text stays available. IsConsumable is a cached flag recomputed from status, version and
 * metadata whenever one of those three changes.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Text;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Controller.Execution
{
    /// <summary>
    /// Setters raise Changed only when the value actually differs. AvailablePhysicalMemory and
    /// CPUFrequency never raise it.
    /// </summary>
    internal abstract class AgentRegistration : IAgentRegistration
    {
        #region fields

        private readonly Guid _id;
        private AgentStatus _status;
        private string _agentVersion;
        private string _agentHost;
        private string _runnerMexEndpointAddress;
        private string _diagnosticMexEndpointAddress;
        private EndpointAddress _runnerMexEndpoint;
        private EndpointAddress _diagnosticMexEndpoint;
        private int _processorCount;
        /// <summary>
        /// Never null: the constructor and the ExecutingTasks setter both fall back to an empty
        /// array.
        /// </summary>
        private Guid[] _executingTasks;
        private string _metadata;

        /// <summary>
        /// Cached result of IsAgentConsumable. It stays false until a Status, AgentVersion or
        /// Metadata assignment changes a value, because the constructor does not compute it.
        /// </summary>
        private bool _isConsumable;
        #endregion

        #region .ctor

        /// <summary>
        /// Endpoint strings start empty and the parsed endpoints null, so RunnerMexEndpoint stays
        /// null until an address is set.
        /// </summary>
        protected AgentRegistration(Guid id)
        {
            // The id is fixed here, while every other field can change later through the setters.
            _id = id;
            _runnerMexEndpointAddress = String.Empty;
            _diagnosticMexEndpointAddress = String.Empty;
            _executingTasks = new Guid[0];
        }

        #endregion

        #region public members

        /// <summary>
        /// Raised from RaiseChanged, so a derived class that overrides it decides whether
        /// subscribers see each individual change.
        /// </summary>
        public event Action<AgentRegistration> Changed;

        public Guid Id
        {
            get { return _id; }
        }

        public AgentStatus Status
        {
            get { return _status; }
            protected set
            {
                if (_status != value)
                {
                    _status = value;
                    // _isConsumable depends only on status, version and metadata, so exactly those
                    // setters recompute it.
                    _isConsumable = IsAgentConsumable();
                    RaiseChanged();
                }
            }
        }

        public string AgentVersion
        {
            get { return _agentVersion; }
            protected set
            {
                // String != compares contents, so assigning an equal string raises nothing.
                if (_agentVersion != value)
                {
                    _agentVersion = value;
                    _isConsumable = IsAgentConsumable();
                    RaiseChanged();
                }
            }
        }

        public string AgentHost
        {
            get { return _agentHost; }
            set
            {
                if (_agentHost != value)
                {
                    _agentHost = value;
                    RaiseChanged();
                }
            }
        }

        /// <summary>
        /// Holds a serialized endpoint reference rather than a plain URI; it is parsed again on
        /// every change.
        /// </summary>
        protected string RunnerMexEndpointAddress
        {
            get { return _runnerMexEndpointAddress; }
            set
            {
                if (_runnerMexEndpointAddress != value)
                {
                    _runnerMexEndpointAddress = value;
                    _runnerMexEndpoint = EndpointAddressFromString(_runnerMexEndpointAddress);
                    RaiseChanged();
                }
            }
        }

        protected string DiagnosticMexEndpointAddress
        {
            get { return _diagnosticMexEndpointAddress; }
            set
            {
                if (_diagnosticMexEndpointAddress != value)
                {
                    _diagnosticMexEndpointAddress = value;
                    _diagnosticMexEndpoint = EndpointAddressFromString(_diagnosticMexEndpointAddress);
                    RaiseChanged();
                }
            }
        }

        public EndpointAddress RunnerMexEndpoint
        {
            get {
                return _runnerMexEndpoint;
            }
        }

        public EndpointAddress DiagnosticMexEndpoint
        {
            get { return _diagnosticMexEndpoint;
            }
        }

        /// <summary>
        /// These are plain auto-properties. Assigning them never recomputes IsConsumable or raises
        /// Changed, even when the value differs.
        /// </summary>
        public ulong AvailablePhysicalMemory { get; protected set; }

        public int CPUFrequency { get; protected set; }

        public int ProcessorCount
        {
            get { return _processorCount; }
            protected set
            {
                if (_processorCount != value)
                {
                    _processorCount = value;
                    RaiseChanged();
                }
            }
        }

        public Guid[] ExecutingTasks
        {
            get { return _executingTasks; }
            protected set
            {
                // Compared by reference, so any new array raises Changed even if it holds the same
                // ids. Null is stored as an empty array.
                if (_executingTasks != value)
                {
                    _executingTasks = value ?? new Guid[0];
                    RaiseChanged();
                }
            }
        }

        public string Metadata
        {
            get { return _metadata; }
            set
            {
                if (_metadata != value)
                {
                    _metadata = value;
                    _isConsumable = IsAgentConsumable();
                    RaiseChanged();
                }
            }
        }

        public bool IsConsumable
        {
            get
            {
                return _isConsumable;
            }
        }

        #endregion

        /// <summary>
        /// Default notification path, which does nothing when no handler is attached.
        /// </summary>
        protected virtual void RaiseChanged()
        {
            if (Changed != null)
                Changed(this);
        }

        private bool IsAgentConsumable()
        {
            string controllerVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            if (!string.IsNullOrEmpty(_metadata))
            {
                if (_status == AgentStatus.Ready || _status == AgentStatus.Working)
                {
                    return controllerVersion.Equals(_agentVersion, StringComparison.OrdinalIgnoreCase);
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the string as WS-Addressing 1.0 endpoint reference XML. Text that is not such XML
        /// makes ReadFrom throw.
        /// </summary>
        private static EndpointAddress EndpointAddressFromString(string endpoint)
        {
            // The string is encoded as UTF-8 and read back through an XmlReader, and both the
            // stream and the reader are disposed once ReadFrom returns.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(endpoint)))
            using (var reader = XmlReader.Create(stream))
                return EndpointAddress.ReadFrom(AddressingVersion.WSAddressing10, reader);
        }
    }
}
