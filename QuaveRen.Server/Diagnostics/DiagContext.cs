using System;
using System.Configuration;
using System.Diagnostics;
using System.Xml;

namespace QuaveRen.Server.Diagnostics
{
    /// <summary>
    /// Provides access to tracing within server.
    /// </summary>
    public abstract class DiagContext
    {
        /// <summary>
        /// Timing defaults to off unless the configuration enables the
        /// "QuaveRen.Server.Timing" switch.
        /// </summary>
        private static readonly BooleanSwitch _timingSwitch = new BooleanSwitch("QuaveRen.Server.Timing", "", "false");
        /// <summary>
        /// Each subsystem gets its own TraceSwitch named here, so its level can be set separately
        /// in the configuration file; these names are the configuration keys.
        /// </summary>
        private static readonly DiagContext _globalContext = Create("QuaveRen.Server.Global");
        private static readonly DiagContext _storageContext = Create("QuaveRen.Server.StorageService");
        private static readonly DiagContext _restApiContext = Create("QuaveRen.Server.RestApi");
        private static readonly DiagContext _runnerContext = Create("QuaveRen.Server.RunnerService");
        private static readonly DiagContext _controllerContext = Create("QuaveRen.Server.ControllerService");
        private static readonly DiagContext _designerContext = Create("QuaveRen.Server.DesignerService");
        private static readonly DiagContext _reportServiceContext = Create("QuaveRen.Server.ReportService");
        private static readonly DiagContext _teslaNbContext = Create("QuaveRen.Server.TeslaNb");

        /// <summary>
        /// Traces an error message.
        /// </summary>
        /// <param name="message">A diagnostic message to write.</param>
        public abstract void TraceError(string message);

        /// <summary>
        /// Traces a warning message.
        /// </summary>
        /// <param name="message">A diagnostic message to write.</param>
        public abstract void TraceWarning(string message);

        /// <summary>
        /// Traces an informational message.
        /// </summary>
        /// <param name="message">A diagnostic message to write.</param>
        public abstract void TraceInformation(string message);

        /// <summary>
        /// Traces a verbose message.
        /// </summary>
        /// <param name="message">A diagnostic message to write.</param>
        public abstract void TraceVerbose(string message);

        /// <summary>
        /// Checks for a condition; if the condition is false, outputs a
        /// specified message and displays a message box that shows the call stack.
        /// </summary>
        /// <param name="condition">The condition to check.</param>
        /// <param name="message">The message to output.</param>
        public abstract void Assert(bool condition, string message);

        /// <summary>
        /// Outputs a specified message and displays a message box that
        /// shows the call stack.
        /// </summary>
        /// <param name="message">The message to output.</param>
        public abstract void Fail(string message);

        /// <summary>
        /// Increases the current indent level by one.
        /// </summary>
        public abstract void Indent();

        /// <summary>
        /// Decreases the current indent level by one.
        /// </summary>
        public abstract void Unindent();

        /// <summary>
        /// Creates a diagnostics context with the specified display name.
        /// </summary>
        /// <param name="displayName">The display name for the trace switch.</param>
        /// <returns>A new <see cref="DiagContext"/> instance that wraps <c>Trace</c> facility.</returns>
        protected static DiagContext Create(string displayName)
        {
            // The switch is given an empty description.
            var traceSwitch = new TraceSwitch(displayName, "");
            return new SystemTraceDiagContext(traceSwitch);
        }

        /// <summary>
        /// Provides access to diagnostics methods of the global facility.
        /// </summary>
        public static DiagContext Global
        {
            get { return _globalContext; }
        }

        /// <summary>
        /// Provides access to diagnostics methods from Storage facility.
        /// </summary>
        public static DiagContext Storage
        {
            get { return _storageContext; }
        }

        /// <summary>
        /// Provides access to diagnostics methods from REST API layer.
        /// </summary>
        public static DiagContext RestApi
        {
            get { return _restApiContext; }
        }

        /// <summary>
        /// Provides access to diagnostics methods from Runner facility.
        /// </summary>
        public static DiagContext Runner
        {
            get { return _runnerContext; }
        }

        /// <summary>
        /// Provides access to diagnostics methods from Controller facility.
        /// </summary>
        public static DiagContext Controller
        {
            get { return _controllerContext; }
        }

        /// <summary>
        /// Provides access to diagnostics methods from Designer facility.
        /// </summary>
        public static DiagContext Designer
        {
            get { return _designerContext; }
        }

        /// <summary>
        /// Provides access to tracing from Report Service facility.
        /// </summary>
        public static DiagContext ReportService
        {
            get { return _reportServiceContext; }
        }

        /// <summary>
        /// Provides access to tracing from Semantic Model DataSource.
        /// </summary>
        public static DiagContext TeslaNb
        {
            get { return _teslaNbContext; }
        }

        /// <summary>
        /// Traces an error message.
        /// </summary>
        /// <param name="message">A diagnostic message to write.</param>
        public virtual void TraceError(string format, params object[] args)
        {
            // The string.Format overloads throw FormatException when the placeholders don't match
            // args, and this happens before any level check.
            TraceError(string.Format(format, args));
        }

        /// <summary>
        /// Checks for a condition; if the condition is `false`, outputs the specified error message.
        /// </summary>
        /// <param name="assertion">The conditional expression to evaluate."/></param>
        /// <param name="format">A format string that contains the error message to write.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public virtual void TraceErrorIfNot(bool assertion, string format, params object[] args)
        {
            if (!assertion)
            {
                // The message is formatted only when the assertion fails, so the formatting cost
                // is paid only then.
                TraceError(string.Format(@format, args));
            }
        }

        /// <summary>
        /// Checks for a condition; if the condition is false, outputs the specified error message.
        /// </summary>
        /// <param name="assertion">The conditional expression to evaluate.</param>
        /// <param name="message">The information to write.</param>
        public virtual void TraceErrorIfNot(bool assertion, string message)
        {
            if (!assertion)
            {
                TraceError(message);
            }
        }

        /// <summary>
        /// Traces a warning message.
        /// </summary>
        /// <param name="message">A diagnostic message to write.</param>
        public virtual void TraceWarning(string format, params object[] args)
        {
            TraceWarning(string.Format(@format, args));
        }

        /// <summary>
        /// Traces an informational message.
        /// </summary>
        /// <param name="message">A diagnostic message to write.</param>
        public virtual void TraceInformation(string format, params object[] args)
        {
            TraceInformation(string.Format(@format, args));
        }

        /// <summary>
        /// Traces a verbose message.
        /// </summary>
        /// <param name="message">A diagnostic message to write.</param>
        public virtual void TraceVerbose(string format, params object[] args)
        {
            TraceVerbose(string.Format(@format, args));
        }

        /// <summary>
        /// Checks for a condition; if the condition is false, outputs a
        /// specified message and displays a message box that shows the call stack.
        /// </summary>
        /// <param name="condition">The assertion.</param>
        /// <param name="format">A message do display.</param>
        /// <param name="args">Additional arguments for formatting message.</param>
        [DebuggerHidden]
        [DebuggerStepThrough]
        public virtual void Assert(bool condition, string message, params object[] args)
        {
            // The message is formatted even when the condition holds, so a bad format string
            // throws in either case.
            Assert(condition, string.Format(message, args));
        }

        /// <summary>
        /// Outputs a specified message and displays a message box that
        /// shows the call stack.
        /// </summary>
        /// <param name="message">The message to output.</param>
        [DebuggerStepThrough]
        [DebuggerHidden]
        public virtual void Fail(string message, params object[] args)
        {
            Fail(string.Format(message, args));
        }

        /// <summary>
        /// Returns a value indicating whether control flow timing information should be traced.
        /// </summary>
        /// <remarks>
        /// Timing data is only traced (irrespective of this value) if the configuration is set to trace verbose information.
        /// </remarks>
        protected static bool TraceTime
        {
            get
            {
                try 
                {
                    // A null switch means timing is on. Reading Enabled loads the configuration,
                    // and a broken config file turns timing off instead of throwing.
                    return _timingSwitch == null || _timingSwitch.Enabled;
                }

                catch (ConfigurationException)
                {
                    return false;
                }

                catch (XmlException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Shows configuration errors when compiled in <c>DEBUG</c> mode, else does nothing.
        /// </summary>
        [Conditional("DEBUG")]
        protected static void DebugOnlyReportConfigurationError(Exception configException)
        {
            // There's no way to resolve invalid configuration at runtime so
            // instead of raising an error here, let's expose the exception
            // during development via the debugger's "Watch" and "Auto" windows.
            // (Also, hold this in "temporary" unboxed variable for easier access.)

            if (configException != null)
                configException.ToString();
        }
    }

    /// <summary>
    /// Represenst a block of trace message that writes "Start" message on block start, ident messages between messages and writes "End" message on block end.
    /// </summary>
    public class TraceBlock : IDisposable
    {
        private readonly DiagContext _diagContext;
        /// <summary>
        /// The end action is captured at construction, so the closing message and level are fixed
        /// when the block opens.
        /// </summary>
        private readonly Function LogOnEndFunction;

        /// <summary>
        /// Initializes new instance of TraceBlock starts logging block and ends logging-on it is disposed.
        /// </summary>
        /// <param name="diagContext">The Diag.Context to write messages to.</param>
        /// <param name="messageIn">Message when block is entered.</param>
        /// <param name="messageOut">Message when block is exited.</param>
        public TraceBlock(DiagContext diagContext, string messageIn, string messageOut) 
            : this(diagContext, messageIn, messageOut, TraceLevel.Verbose)
        {
        }

        /// <summary>
        /// Initializes new instance of TraceBlock starts logging block and ends logging-on it is disposed.
        /// </summary>
        /// <param name="diagContext">The Diag.Context to write messages to.</param>
        /// <param name="messageIn">Message when block is entered.</param>
        /// <param name="messageOut">Message when block is exited.</param>
        /// <param name="level">Trace level to emit to.</param>
        public TraceBlock(DiagContext diagContext, string messageIn, string messageOut, TraceLevel level)
        {
            if (diagContext == null)
                throw new ArgumentNullException("diagContext");
            this._diagContext = diagContext;
            // The closure keeps messageOut and the level until Dispose runs.
            LogOnEndFunction += () => LogOnEnd(messageOut, level);

            // The opening message is written before the indent, and the closing message after the
            // unindent, so both sit at the outer level.
            LogOnStart(messageIn, level);
        }

        /// <summary>
        /// Executes the logging-on end function.
        /// </summary>
        public virtual void Dispose()
        {
            // Each Dispose call unindents again, so disposing a block twice unbalances the indent
            // level.
            LogOnEndFunction();
        }

        private void LogOnStart(string message, TraceLevel level)
        {
            Trace(message, level);
            _diagContext.Indent();
        }

        private void LogOnEnd(string message, TraceLevel level)
        {
            // Unindent comes first so the end message lines up with its matching start message.
            _diagContext.Unindent();
            Trace(message, level);
        }

        private void Trace(string message, TraceLevel level)
        {
            switch (level)
            {
                case TraceLevel.Error: 
                    _diagContext.TraceError(message); break;
                
                case TraceLevel.Warning: 
                    _diagContext.TraceWarning(message); break;
                
                case TraceLevel.Info:
                    _diagContext.TraceInformation(message); break;

                // Off writes nothing, but the indent and unindent still happen.
                case TraceLevel.Off:
                    break;

                case TraceLevel.Verbose:
                    // fall through Verbose means also else: 
                
                default:
                    // Verbose and any unknown level both go to TraceVerbose.
                    _diagContext.TraceVerbose(message); break;
            }
        }

        private delegate void Function();
    }

    /// <summary>
    /// Represents a method call trace block and ensures log of a method exit on dispose of this TraceBlock.
    /// </summary>
    public sealed class MethodTraceBlock : TraceBlock
    {
        /// <summary>
        /// The placeholders are method name, argument list and type full name; for example
        /// "Invoking Run(5, &lt;null&gt;) operation of A.B.".
        /// </summary>
        private const string DefaultFormatIn = "Invoking {0}({1}) operation of {2}.";
        private const string DefaultFormatOut = "Returning from '{0}' operation of {1}.";

        private readonly System.Type _type;
        private readonly string _method;
        private readonly object[] _args;

        /// <summary>
        /// Initializes new instance of MethodTraceBlock starts logging block and ends logging-on dispose.
        /// </summary>
        public MethodTraceBlock(DiagContext diagContext, System.Type type, string method, params object[] args)
            : base(diagContext, string.Format(DefaultFormatIn,
                                              method,
                                              args == null ? "" : System.String.Join(", ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(args, x => x == null ? "<null>" : System.Convert.ToString(x)))),
                                              type.FullName),
                   string.Format(DefaultFormatOut, method, type.FullName))
        {
            // These checks run after the base constructor, which already dereferences
            // type.FullName, so a null type fails there with NullReferenceException first. The
            // start message is also already written when the method check fails.
            if (type == null)
                throw new ArgumentNullException("type");
            if (string.IsNullOrEmpty(method))
                throw new ArgumentNullException("method");

            this._type = type;
            this._method = method;
            this._args = args;
        }

        /// <summary>
        /// Executes the logging-on end function (inherited from TraceBlock).
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
        }
    }
}
