/*
 * Event data holding the exception that made a task fail. The constructor rejects null, so Error
 * is never null.
 */
using System;

namespace QuaveRen.Server.Runner.Runners
{
    internal class FailedEventArgs : EventArgs
    {
        private readonly Exception _error;

        public FailedEventArgs(Exception error)
        {
            if (error == null) throw new ArgumentNullException("error");

            _error = error;
        }

        public Exception Error
        {
            get { return _error; }
        }
    }
}
