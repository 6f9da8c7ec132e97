/*
 * Writes this provider's trace messages through System.Diagnostics.Trace, gated by a TraceSwitch
 * whose level comes from configuration. Each public Trace method first checks its level flag and
 * formats the message. WriteLine then adds an optional timestamp and the switch name, and sends
 * the text to the matching Trace method. A configuration error met while reading a switch turns
 * that output off instead of throwing. Indent and Unindent change the shared Trace indentation,
 * which TraceBlock uses.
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
		/// Shared context used across the provider; its switch reads its level from the
		/// configuration entry with this name.
		/// </summary>
		public static readonly DiagContext Instance = Create("QuaveRen.Server.ActiveDirectorySecurityProvider");

		const string TimePrefixTemplate = "yyyy/MM/dd - HH:mm:ss.fff";
		private readonly TraceSwitch _switch;

		/// <summary>
		/// Separate switch, off by default, that adds a timestamp to the messages of every context.
		/// </summary>
		static readonly BooleanSwitch TimingSwitch = new BooleanSwitch("QuaveRen.Server.Timing", "", "false");

		protected static DiagContext Create(string displayName)
		{
			return new DiagContext(new TraceSwitch(displayName, ""));
		}

		public DiagContext(TraceSwitch traceSwitch)
		{
			_switch = traceSwitch;
		}

		protected static bool TraceTime
		{
			get
			{
				// the config file bits might be wrong, turn off tracing in that case
				try
				{
					return (TimingSwitch == null) || TimingSwitch.Enabled;
				}
				catch ( ConfigurationException ce )
				{
					DebugOnlyReportConfigurationError(ce);
					return false;
				}
				catch ( XmlException xe )
				{
					DebugOnlyReportConfigurationError(xe);
					return false;
				}
			}
		}

		void WriteLine(string message, TraceLevel level)
		{
			var timePrefix = TraceTime
				? string.Format("{0}: ", DateTime.Now.ToString(TimePrefixTemplate))
				: "";
			var typePrefix = _switch != null
				? _switch.DisplayName + ": "
				: "";

			// Example shape: "<time>: QuaveRen.Server.ActiveDirectorySecurityProvider:
			// message". The time part appears only when timing is enabled.
			message = timePrefix + typePrefix + message;

			// Error, Warning and Info use the dedicated Trace methods; Verbose and any other level
			// go through Trace.WriteLine with the level name as category, e.g. category "Verbose".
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

		[DebuggerStepThrough]
		[DebuggerHidden]
		public void TraceError(string format, params object[] args)
		{
			// The format string goes through string.Format, so plain text containing braces must
			// be escaped or passed as an argument to "{0}".
			if ( TraceErrors )
				WriteLine(string.Format(format, args), TraceLevel.Error);
		}

		[DebuggerStepThrough]
		[DebuggerHidden]
		public void TraceWarning(string format, params object[] args)
		{
			if ( TraceWarnings )
				WriteLine(string.Format(format, args), TraceLevel.Warning);
		}

		[DebuggerStepThrough]
		[DebuggerHidden]
		public void TraceInformation(string message)
		{
			if ( TraceInfos )
				WriteLine(message, TraceLevel.Info);
		}

		[DebuggerStepThrough]
		[DebuggerHidden]
		public void TraceVerbose(string format, params object[] args)
		{
			if ( Verbose )
				WriteLine(string.Format(format, args), TraceLevel.Verbose);
		}

		[DebuggerStepThrough]
		[DebuggerHidden]
		public void Assert(bool condition, string message)
		{
			// Passing the message as the argument of "{0}" keeps any braces in it from being read
			// as format items.
			if ( !condition )
				TraceError("{0}", message);
		}

		[DebuggerStepThrough]
		[DebuggerHidden]
		public void Fail(string message)
		{
			TraceError("{0}", message);
		}

		bool TraceWarnings
		{
			get { return EvalTraceFlag(() => _switch.TraceWarning); }
		}

		bool TraceErrors
		{
			get { return EvalTraceFlag(() => _switch.TraceError); }
		}

		bool TraceInfos
		{
			get { return EvalTraceFlag(() => _switch.TraceInfo); }
		}

		public bool Verbose
		{
			get { return EvalTraceFlag(() => _switch.TraceVerbose); }
		}

		/// <summary>
		/// Returns true when there is no switch, so a context built with null logs every level.
		/// Otherwise it evaluates the given switch property, and a ConfigurationException or
		/// XmlException makes the result false.
		/// </summary>
		bool EvalTraceFlag(Func<bool> allow)
		{
			try
			{
				return (_switch == null) || allow();
			}
			catch ( ConfigurationException ce )
			{
				DebugOnlyReportConfigurationError(ce);
				return false;
			}
			catch ( XmlException xe )
			{
				DebugOnlyReportConfigurationError(xe);
				return false;
			}
		}

		/// <summary>
		/// Because of the Conditional attribute, calls to this method are left out of builds where
		/// DEBUG is not defined.
		/// </summary>
		[Conditional("DEBUG")]
		protected static void DebugOnlyReportConfigurationError(Exception configException)
		{
			if ( configException != null )
				configException.ToString();
		}
	}
}
