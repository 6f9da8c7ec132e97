/*
 * Writes trace messages through System.Diagnostics.Trace, filtered by a named TraceSwitch and
 * prefixed with an optional timestamp and the switch's display name. Each public trace method
 * checks its level flag first, then formats the text and hands it to WriteLine, which picks the
 * Trace call that matches the level. The level flags and the timing flag read their switches when
 * asked, and a configuration or XML error while reading one turns that output off instead of
 * throwing. Indent and Unindent change the Trace indent level, which all Trace output shares, so
 * calls to them must be paired.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Xml;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics
{
    internal class DiagContext
    {
        /// <summary>
        /// Custom DateTime format for the time prefix: four-digit year, month and day, then 24-hour
        /// time with milliseconds.
        /// </summary>
        private const string TimePrefixTemplate = "yyyy/MM/dd - HH:mm:ss.fff";
        /// <summary>
        /// Static, so every instance shares it; its default value is "false", so timestamps stay
        /// off unless configuration turns the switch on.
        /// </summary>
        private static readonly BooleanSwitch TimingSwitch = new BooleanSwitch("QuaveRen.Server.Timing", "", "false");
        /// <summary>
        /// May be null, in which case every level counts as enabled and no name prefix is written.
        /// </summary>
        private readonly TraceSwitch _switch;

        protected static DiagContext Create(string displayName)
        {
            var traceSwitch = new TraceSwitch(displayName, "");
            return new DiagContext(traceSwitch);
        }

        /// <summary>
        /// Default context; its switch name also becomes the prefix of each line it writes.
        /// </summary>
        public static readonly DiagContext Instance = Create("QuaveRen.Server.ActiveDirectorySecurityProvider");

        public DiagContext(TraceSwitch traceSwitch)
        {
            _switch = traceSwitch;
        }

        #region .Tracing

        protected static bool TraceTime
        {
            get
            {
                try
                {
                    // Reading Enabled can load the switch setting from configuration; a null
                    // switch counts as on, and a broken configuration counts as off.
                    return TimingSwitch == null || TimingSwitch.Enabled;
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

        private void WriteLine(string message, TraceLevel level)
        {
            string timePrefix = TraceTime ? string.Format("{0}: ", DateTime.Now.ToString(TimePrefixTemplate)) : "";
            string switchPrefix = _switch != null ? _switch.DisplayName + ": " : "";
            // The time prefix comes before the switch name, giving "timestamp: SwitchName:
            // message", or just "SwitchName: message" when timing is off.
            message = timePrefix + switchPrefix + message;

            switch (level)
            {
                case TraceLevel.Error:
                    Trace.TraceError(message);
                    break;
                case TraceLevel.Warning:
                    Trace.TraceWarning(message);
                    break;
                case TraceLevel.Info:
                    Trace.TraceInformation(message);
                    break;

                // Verbose and Off end up here and go out through Trace.WriteLine, with the level
                // name as the category.
                default:
                    Trace.WriteLine(message, level.ToString());
                    break;
            }
        }

        public void Indent()
        {
            Trace.Indent();
        }

        public void Unindent()
        {
            Trace.Unindent();
        }

        [DebuggerHidden]
        [DebuggerStepThrough]
        public void TraceError(string format, params object[] args)
        {
            if (TraceErrors)
            {
                WriteLine(string.Format(format, args), TraceLevel.Error);
            }
        }

        [DebuggerHidden]
        [DebuggerStepThrough]
        public void TraceWarning(string format, params object[] args)
        {
            if (TraceWarnings)
            {
                WriteLine(string.Format(format, args), TraceLevel.Warning);
            }
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        public void TraceInformation(string message)
        {
            // Unlike the other trace methods, this one takes no format string, so the message is
            // written as it is.
            if (TraceInfos)
            {
                WriteLine(message, TraceLevel.Info);
            }
        }

        [DebuggerStepThrough]
        [DebuggerHidden]
        public void TraceVerbose(string format, params object[] args)
        {
            if (Verbose)
            {
                WriteLine(string.Format(format, args), TraceLevel.Verbose);
            }
        }

        #endregion .Tracing

        #region .Asserting

        [DebuggerHidden]
        [DebuggerStepThrough]
        public void Assert(bool condition, string message)
        {
            if (!condition)
            {
                // The message is passed as an argument, not as the format string, so braces in it
                // are written as they are.
                TraceError("{0}", message);
            }
        }

        [DebuggerHidden]
        [DebuggerStepThrough]
        public void Fail(string message)
        {
            TraceError("{0}", message);
        }

        #endregion .Asserting

        #region .Protected

        private bool TraceWarnings
        {
            get { return EvalTraceFlag(() => _switch.TraceWarning); }
        }

        private bool TraceErrors
        {
            get { return EvalTraceFlag(() => _switch.TraceError); }
        }

        private bool TraceInfos
        {
            get { return EvalTraceFlag(() => _switch.TraceInfo); }
        }

        /// <summary>
        /// Public, so callers can check it before building verbose text.
        /// </summary>
        public bool Verbose
        {
            get { return EvalTraceFlag(() => _switch.TraceVerbose); }
        }

        private bool EvalTraceFlag(Func<bool> allow)
        {
            try
            {
                // With no switch every level passes; otherwise the delegate reads the level from
                // the switch, which can throw while reading configuration, and such a failure
                // means the level is off.
                return _switch == null || allow();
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

        [Conditional("DEBUG")]
        protected static void DebugOnlyReportConfigurationError(Exception configException)
        {
            if (configException != null)
            {
                var s = configException.ToString();
            }
        }

        #endregion .Protected
    }
}
