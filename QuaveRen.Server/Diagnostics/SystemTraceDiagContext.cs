/*
 * Routes diagnostic messages to System.Diagnostics.Trace and filters them by an optional
 * TraceSwitch. Each Trace* method first checks the switch level through EvalTraceFlag. WriteLine
 * then prefixes the message with an optional timestamp and the switch's display name and passes it
 * to WithAssert. WithAssert makes the write under a static lock and, in a partially trusted
 * AppDomain, asserts full permission while it runs. Assert and Fail reuse the error path, so the
 * switch's error level also filters them.
 */
namespace QuaveRen.Server.Diagnostics
{
    using System;
    using System.Diagnostics;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// An implementation using the standard .NET System.Diagnostics facilities
    /// </summary>
    class SystemTraceDiagContext : DiagContext
    {
        /// <summary>
        /// time fix prefix template
        /// </summary>
        private const string TimePrefixTemplate = "yyyy/MM/dd - HH:mm:ss.fff";

        /// <summary>
        /// lock object
        /// </summary>
        private static readonly object LockObject = new object();

        /// <summary>
        /// trase switch
        /// </summary>
        private readonly System.Diagnostics.TraceSwitch _switch;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemTraceDiagContext"/> class.
        /// </summary>
        /// <param name="traceSwitch">Specifies the trace switch.</param>
        public SystemTraceDiagContext(System.Diagnostics.TraceSwitch traceSwitch)
        {
            // A null switch is allowed: EvalTraceFlag then lets every level through, and WriteLine
            // leaves out the switch prefix.
            _switch = traceSwitch;
        }

        #region Methods

        private void WriteLine(string message, TraceLevel level)
        {
            // With TraceTime on and a switch whose DisplayName is "Net", the message "x" becomes
            // "<time>: Net: x"; with no time and no switch it stays "x".
            var timePrefix = TraceTime ? string.Format("{0}: ", DateTime.Now.ToString(TimePrefixTemplate)) : string.Empty;
            var switchPrefix = _switch != null ? _switch.DisplayName + ": " : string.Empty;
            message = timePrefix + switchPrefix + message;

            WithAssert(() =>
            {
                // Error, Warning and Info go to the matching Trace methods; any other level is
                // written as a plain line with the level name, such as "Verbose", as its category.
                switch (level)
                {
                    case TraceLevel.Error:
                        System.Diagnostics.Trace.TraceError(message);
                        break;
                    case TraceLevel.Warning:
                        System.Diagnostics.Trace.TraceWarning(message);
                        break;
                    case TraceLevel.Info:
                        System.Diagnostics.Trace.TraceInformation(message);
                        break;
                    case TraceLevel.Off:
                    case TraceLevel.Verbose:
                    default:
                        System.Diagnostics.Trace.WriteLine(message, level.ToString());
                        break;
                }
            });
        }

        /// <summary>
        /// Withs the assert.
        /// </summary>
        /// <param name="action">The action to execute.</param>
        private static void WithAssert(Action action)
        {
            // A fully trusted domain needs no assert, so only a restricted domain builds and
            // asserts an unrestricted permission set.
            var needsAssert = !AppDomain.CurrentDomain.PermissionSet.IsUnrestricted();
            if (needsAssert)
            {
                var permissions = new PermissionSet(PermissionState.Unrestricted);
                permissions.Assert();
            }

            try
            {
                // The lock object is static, so writes from every instance are serialized and
                // prefixed lines from different threads don't interleave.
                lock (LockObject)
                {
                    action();
                }
            }
            finally
            {
                // The assert is reverted in finally, so the raised permission ends with the action
                // even when the action throws.
                if (needsAssert)
                {
                    CodeAccessPermission.RevertAssert();
                }
            }
        }

        #endregion

        #region DiagContext members

        /// <summary>
        /// Changes Trace's global indent level, which every listener and every instance of this
        /// class share.
        /// </summary>
        public override void Indent()
        {
            System.Diagnostics.Trace.Indent();
        }

        public override void Unindent()
        {
            System.Diagnostics.Trace.Unindent();
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        public override void TraceError(string message)
        {
            if (TraceErrors)
            {
                WriteLine(message, TraceLevel.Error);
            }
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        public override void TraceWarning(string message)
        {
            if (TraceWarnings)
            {
                WriteLine(message, TraceLevel.Warning);
            }
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        public override void TraceInformation(string message)
        {
            if (TraceInfos)
            {
                WriteLine(message, TraceLevel.Info);
            }
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        public override void TraceVerbose(string message)
        {
            if (TraceVerboses)
            {
                WriteLine(message, TraceLevel.Verbose);
            }
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        public override void Assert(bool condition, string message)
        {
            // Only a false condition produces output, and only when the switch lets errors
            // through.
            if (!condition)
            {
                TraceError(message);
            }
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        public override void Fail(string message)
        {
            // Fail writes nothing when the switch filters out errors.
            TraceError(message);
        }

        private bool TraceWarnings
        {
            get
            {
                return EvalTraceFlag(() => _switch.TraceWarning);
            }
        }
        private bool TraceErrors
        {
            get
            {
                return EvalTraceFlag(() => _switch.TraceError);
            }
        }
        private bool TraceInfos
        {
            get
            {
                return EvalTraceFlag(() => _switch.TraceInfo);
            }
        }
        private bool TraceVerboses
        {
            get
            {
                return EvalTraceFlag(() => _switch.TraceVerbose);
            }
        }
        /// <summary>
        /// With no switch this returns true without calling allow, so the property lambdas never
        /// read a null _switch. If reading the switch throws a configuration or XML exception, that
        /// level is treated as off and the exception doesn't escape from a trace call.
        /// </summary>
        private bool EvalTraceFlag(Func<bool> allow)
        {
            try
            {
                return _switch == null || allow();
            }
            catch (System.Configuration.ConfigurationException)
            {
                return false;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        #endregion
    }
}
