/*
 * Logs an entry message and indents when it is built, then unindents and logs an exit message on
 * Dispose, so a using block brackets the trace output of the work inside it. The level defaults to
 * Verbose and chooses which DiagContext method writes both messages.
 */
using System;
using System.Diagnostics;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics
{
    internal class TraceBlock : IDisposable
    {
        private readonly DiagContext _diagContext;
        private readonly Action _onDisposeAction;

        public TraceBlock(DiagContext diagContext, string messageIn, string messageOut)
            : this(diagContext, messageIn, messageOut, TraceLevel.Verbose)
        {
        }

        public TraceBlock(DiagContext diagContext, string messageIn, string messageOut, TraceLevel level)
        {
            // Checked before anything is logged or indented.
            if (diagContext == null)
                throw new ArgumentNullException("diagContext");

            _diagContext = diagContext;
            // The exit message and level are captured now, so Dispose needs no arguments.
            _onDisposeAction = () => LogOnEnd(messageOut, level);
            LogOnStart(messageIn, level);
        }

        public virtual void Dispose()
        {
            _onDisposeAction();
        }

        private void LogOnStart(string message, TraceLevel level)
        {
            // The entry line is written at the outer indent, and lines traced inside the block are
            // written one level deeper.
            Trace(message, level);
            _diagContext.Indent();
        }

        private void LogOnEnd(string message, TraceLevel level)
        {
            _diagContext.Unindent();
            Trace(message, level);
        }

        private void Trace(string message, TraceLevel level)
        {
            // Messages are passed as the argument to "{0}", so braces in them are not read as
            // format items.
            switch (level)
            {
                case TraceLevel.Error:
                    _diagContext.TraceError("{0}", message);
                    break;
                case TraceLevel.Warning:
                    _diagContext.TraceWarning("{0}", message);
                    break;
                case TraceLevel.Info:
                    _diagContext.TraceInformation(message);
                    break;
                // Off writes nothing, but the constructor and Dispose still change the indent
                // level.
                case TraceLevel.Off:
                    break;
                case TraceLevel.Verbose:
                default:
                    _diagContext.TraceVerbose("{0}", message);
                    break;
            }
        }
    }
}
