/*
 * Base for task runners whose work runs on a dedicated background thread. Run starts the thread.
 * OnDoWork reports 0%, calls the subclass's DoWork, reports 100%, then reports completion.
 * Aborting the thread is reported as a cancellation, and any other exception as a failure. Each
 * report is queued as its own thread-pool work item, so the worker does not wait for handlers, and
 * handlers may see reports in a different order.
 */
using System;
using System.Threading;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner.Runners
{
    internal abstract class BackgroundRunner : TaskRunner
    {
        private Thread _worker;

        protected abstract ITaskResult DoWork();

        protected BackgroundRunner(IServiceProvider site, string cacheSalt, ITask task)
            : base(site, cacheSalt, task)
        {
            // Created but not started here. As a background thread, it does not keep the process
            // alive.
            _worker = new Thread(OnDoWork) { IsBackground = true };
        }

        public override void Dispose()
        {
            if (_worker.IsAlive)
                _worker.Abort();
            _worker = null;
        }

        /// <summary>
        /// A Thread cannot be started twice, so a second Run throws ThreadStateException.
        /// </summary>
        public override void Run()
        {
            _worker.Start();
        }

        /// <summary>
        /// The abort surfaces in OnDoWork as ThreadAbortException, which is reported as a
        /// cancellation rather than a failure.
        /// </summary>
        public override void Cancel()
        {
            _worker.Abort();
        }

        private void OnDoWork()
        {
            using (new MethodTraceBlock(DiagContext.Runner, GetType(), "OnDoWork"))
            {
                ITaskResult result;

                try
                {
                    ReportProgress(0);

                    result = DoWork();

                    ReportProgress(100);

                    ReportWorkCompleted(result);
                }
                catch (ThreadAbortException)
                {
                    DiagContext.Runner.TraceInformation("Cancelling render work.");

                    ReportWorkCanceled();
                }
                catch (Exception error)
                {
                    DiagContext.Runner.TraceWarning("Exception occured: " + error);
                    // A WebException that carries an "Error" data entry is replaced by a plain
                    // exception whose message is that entry's text.
                    if (error is System.Net.WebException && error.Data.Contains("Error"))
                    {
                        error = new Exception(error.Data["Error"].ToString());
                    }

                    ReportWorkFailed(error);
                }
            }
        }

        private void ReportProgress(int progressPercentage)
        {
            ThreadPool.QueueUserWorkItem(state => RaiseProgressChanged((int)state), progressPercentage);
        }

        private void ReportWorkCompleted(ITaskResult result)
        {
            ThreadPool.QueueUserWorkItem(state => RaiseTaskCompleted(false, (ITaskResult)state), result);
        }

        private void ReportWorkCanceled()
        {
            // Cancellation is reported with a null result.
            ThreadPool.QueueUserWorkItem(state => RaiseTaskCompleted(true, null));
        }

        private void ReportWorkFailed(Exception error)
        {
            ThreadPool.QueueUserWorkItem(state => RaiseTaskFailed((Exception)state), error);
        }
    }
}
