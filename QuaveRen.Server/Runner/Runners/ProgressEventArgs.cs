/*
 * Event data carrying a progress percentage without a range check; BackgroundRunner itself reports
 * only 0 and 100.
 */
using System;

namespace QuaveRen.Server.Runner.Runners
{
    internal class ProgressEventArgs : EventArgs
    {
        private readonly int _progressPercentage;

        public ProgressEventArgs(int progressPercentage)
        {
            _progressPercentage = progressPercentage;
        }

        public int ProgressPercentage
        {
            get { return _progressPercentage; }
        }
    }
}
