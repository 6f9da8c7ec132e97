/*
 * Event data for a finished task. It holds the cancellation flag and result given at construction.
 * Result is not null-checked.
 */
using System;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Runner.Runners
{
    internal class CompletedEventArgs : EventArgs
    {
        private readonly bool _cancelled;
        private readonly ITaskResult _result;

        public CompletedEventArgs(bool cancelled, ITaskResult result)
        {
            _cancelled = cancelled;
            _result = result;
        }

        public bool Cancelled
        {
            get { return _cancelled; }
        }

        public ITaskResult Result
        {
            get { return _result; }
        }
    }
}
