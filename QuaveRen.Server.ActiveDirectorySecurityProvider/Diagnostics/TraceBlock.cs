/*
 * Logs an entry message when constructed and an exit message on Dispose, with indented trace
 * output in between. A using block therefore brackets nested calls with indented lines. Both
 * messages use one level, Verbose unless another is given.
 */
using System;
using System.Diagnostics;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics
{
    internal class TraceBlock : IDisposable
	{
		readonly DiagContext _diagContext;
		readonly Action _onDisposeAction;

		public TraceBlock(DiagContext diagContext, string messageIn, string messageOut)
			: this(diagContext, messageIn, messageOut, TraceLevel.Verbose){}

		public TraceBlock(DiagContext diagContext, string messageIn, string messageOut, TraceLevel level)
		{
			if ( diagContext == null )
				throw new ArgumentNullException("diagContext");

			_diagContext = diagContext;
			// The exit message and level are captured here, so Dispose needs no other state.
			_onDisposeAction = () => LogOnEnd(messageOut, level);

			LogOnStart(messageIn, level);
		}

		public virtual void Dispose()
		{
			_onDisposeAction();
		}

		void LogOnStart(string message, TraceLevel level)
		{
			Trace(message, level);
			_diagContext.Indent();
		}

		void LogOnEnd(string message, TraceLevel level)
		{
			_diagContext.Unindent();
			Trace(message, level);
		}

		void Trace(string message, TraceLevel level)
		{
			// Error, Warning and Verbose reach string.Format with no arguments, so braces are
			// doubled to print literally. Info goes to TraceInformation, which does not format, so
			// it is left unchanged.
			if (message != null && level != TraceLevel.Info)
				message = message.Replace("{", "{{").Replace("}", "}}");
			switch (level)
			{
				case TraceLevel.Error:
					_diagContext.TraceError(message);
					break;
				case TraceLevel.Warning:
					_diagContext.TraceWarning(message);
					break;
				case TraceLevel.Info:
					_diagContext.TraceInformation(message);
					break;
				// Off writes nothing, though the indentation still changes.
				case TraceLevel.Off:
					break;
				case TraceLevel.Verbose:
				default:
					_diagContext.TraceVerbose(message);
					break;
			}
		}
	}
}
