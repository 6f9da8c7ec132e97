/*
 * Provides shared tracing entry points for the data-source-view, semantic-modeling and engine
 * areas. Each area has one static context. Each context wraps a System.Diagnostics TraceSource
 * whose switch starts at Warning, so by default only warnings and errors pass unless configuration
 * changes the source. The abstract base turns format-plus-arguments overloads into a single
 * formatted message and forwards it to the abstract single-message methods. SystemTraceDiagContext
 * implements those by calling TraceEvent with event id 0. Assert and Fail only record an error
 * event; they never throw or stop execution.
 */
using System.Diagnostics;
using System.Security.Permissions;

namespace QuaveRen.DataModel.SemanticModeling.Diagnostics
{
    public abstract class DiagContext
    {
        #region construction

        protected DiagContext()
        {
            
        }
        /// <summary>
        /// Every context built here is a SystemTraceDiagContext; the display name is the source
        /// name that configuration files match to attach listeners or change the level.
        /// </summary>
        private static DiagContext Create(string displayName)
        {
            return new SystemTraceDiagContext(new TraceSource(displayName,SourceLevels.Warning));
        }

        #endregion

        #region access

        /// <summary>
        /// Created once during type initialization and shared for the life of the process; all code
        /// tracing through one property writes to the same TraceSource and listeners.
        /// </summary>
        private static readonly DiagContext _dsvContext = Create("QuaveRen.DataModel.DataSourceView");
        private static readonly DiagContext _smContext = Create("QuaveRen.DataModel.SemanticModeling");
        private static readonly DiagContext _engineContext = Create("QuaveRen.DataModel.Engine");

        public static DiagContext DataSourceView
        {
            get
            {
                return _dsvContext;
            }
        }

        public static DiagContext SemanticModeling
        {
            get
            {
                return _smContext;
            }
        }

        public static DiagContext Engine
        {
            get
            {
                return _engineContext;
            }
        }

        #endregion

        /// <summary>
        /// Exposes the listener list so callers can add or remove outputs at run time for that
        /// source.
        /// </summary>
        public abstract TraceListenerCollection Listeners { get; }

        public abstract void TraceError(string message);
        /// <summary>
        /// string.Format runs before forwarding, so a format string with braces but no matching
        /// argument throws FormatException here.
        /// </summary>
        public virtual void TraceError(string format, params object[] args)
        {
            TraceError(string.Format(format, args));
        }

        /// <summary>
        /// Formatting happens only when the assertion is false, so passing expensive arguments
        /// costs nothing on the success path.
        /// </summary>
        public virtual void TraceErrorIfNot(bool assertion, string format, params object[] args)
        {
            if (!assertion)
                TraceError(string.Format(format, args));
        }

        public virtual void TraceErrorIfNot(bool assertion, string message)
        {
            if (!assertion)
                TraceError(message);
        }

        public abstract void TraceWarning(string message);
        public virtual void TraceWarning(string format, params object[] args)
        {
            TraceWarning(string.Format(format, args));
        }

        public abstract void TraceInformation(string message);
        public virtual void TraceInformation(string format, params object[] args)
        {
            TraceInformation(string.Format(format, args));
        }

        public abstract void TraceVerbose(string message);
        public virtual void TraceVerbose(string format, params object[] args)
        {
            TraceVerbose(string.Format(format, args));
        }

        public abstract void Assert(bool condition, string message);
        /// <summary>
        /// Unlike TraceErrorIfNot, this formats the message before checking the condition, so
        /// formatting runs on every call.
        /// </summary>
        [DebuggerHidden]
        [DebuggerStepThrough]
        public virtual void Assert(bool condition, string message, params object[] args)
        {
            Assert(condition, string.Format(message, args));
        }

        public abstract void Fail(string message);
        [DebuggerHidden]
        [DebuggerStepThrough]
        public virtual void Fail(string message, params object[] args)
        {
            Fail(string.Format(message, args));
        }
    }

    /// <summary>
    /// Forwards every level to a single TraceSource with event id 0; listeners tell messages apart
    /// only by event type and text.
    /// </summary>
    internal class SystemTraceDiagContext : DiagContext
    {
        private readonly TraceSource _source;
        public SystemTraceDiagContext(TraceSource traceSource)
        {
            _source = traceSource;
        }

        [DebuggerHidden]
        public override TraceListenerCollection Listeners
        {
            get { return _source.Listeners; }
        }
        
        /// <summary>
        /// These CAS attributes assert unmanaged-code, file and environment permissions, so the
        /// permission stack walk stops at this frame while listeners write.
        /// </summary>
        [DebuggerStepThrough]
        [DebuggerHidden]
        [SecurityPermission(SecurityAction.Assert,UnmanagedCode=true,ControlEvidence=true)]
        [FileIOPermission(SecurityAction.Assert, Unrestricted=true)]
        [EnvironmentPermission(SecurityAction.Assert, Unrestricted=true)]
        public override void TraceError(string message)
        {
            _source.TraceEvent(TraceEventType.Error,0, message);
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true, ControlEvidence = true)]
        [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
        [EnvironmentPermission(SecurityAction.Assert, Unrestricted = true)]
        public override void TraceWarning(string message)
        {
            _source.TraceEvent(TraceEventType.Warning, 0, message);
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true, ControlEvidence = true)]
        [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
        [EnvironmentPermission(SecurityAction.Assert, Unrestricted = true)]
        public override void TraceInformation(string message)
        {
            _source.TraceEvent(TraceEventType.Information, 0, message);
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true, ControlEvidence = true)]
        [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
        [EnvironmentPermission(SecurityAction.Assert, Unrestricted = true)]
        public override void TraceVerbose(string message)
        {
            _source.TraceEvent(TraceEventType.Verbose, 0, message);
        }

        /// <summary>
        /// A false condition becomes an Error trace event with the given message; nothing is
        /// thrown, so execution continues past a failed assertion.
        /// </summary>
        [DebuggerHidden]
        [DebuggerStepThrough]
        public override void Assert(bool condition, string message)
        {
            if(!condition)
                TraceError(message);
        }

        [DebuggerHidden]
        [DebuggerStepThrough]
        public override void Fail(string message)
        {
            TraceError(message);
        }
    }



}
