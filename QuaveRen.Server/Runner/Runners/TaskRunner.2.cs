/*
 * Acts as an Akka actor that runs one task. On a Work message it stores the WorkDefinition, looks
 * up the licence status for this agent, then runs the derived DoWork on a pool task and pipes a
 * WorkComplete back to the sender. Two cancellation sources are kept: CancelWork aborts the thread
 * running DoWork, while CancelRender only signals the token passed into DoWork. The UsingExecutor
 * helpers hand the site, WorkDefinition and LicensingStatus to ExecutorFacade, so they only work
 * after a Work message has been handled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Akka.Actor;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using ServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Runner.Executing;
using TeslaNb.Facade;
using TeslaNb.Facade.Messages;
using TeslaNb.Facade.State;

namespace QuaveRen.Server.Runner.Runners
{
    internal abstract class TaskRunner : ReceiveActor,
		IDisposable
    {
        private readonly ServiceProvider _site;
        private readonly CancellationTokenSource _canceller;
		private readonly CancellationTokenSource _cancellerRender;

        protected ServiceProvider Site
        {
            get { return _site; }
        }

        /// <summary>
        /// Gets the task work definition
        /// </summary>
        protected WorkDefinition WorkDefinition { get; private set; }

        /// <summary>
        /// Gets the status of the license available to this agent
        /// </summary>
        public LicenseStatus LicensingStatus { get; internal set; }

        protected TaskRunner(ServiceProvider site)
        {
			_canceller = new CancellationTokenSource();
			_cancellerRender = new CancellationTokenSource();
            if (site == null) throw new ArgumentNullException("site");
            _site = site;
            // WorkDefinition and LicensingStatus must be set before Run, because DoWork and
            // UsingExecutor read both.
            Receive<Work>(work =>
            {
                var job = work.Job as WorkDefinition;
                // A job that is not a WorkDefinition throws inside the message handler, so Run is
                // never reached.
                if (job == null) throw new InvalidOperationException("No work definition");
                WorkDefinition = job;
                var licenseManager = site.Get<ILicenseManager>();
                var agentId = SubjectFactory.GetAgentId(RunnerAgentRegistration.Instance);
                if (licenseManager != null)
                {
                    LicensingStatus = licenseManager.GetLicenseStatus(agentId);
                }
                else
                {
                    // Without a licence manager the runner still runs the work, but with
                    // NotActivated status rather than failing the message.
                    LicensingStatus = LicenseStatus.NotActivated;
                    DiagContext.Runner.TraceError("Failed to obtain license manager, assuming license is invalid");
                }
                Run();
            });
            Receive<CancelWork>(cancel => Cancel());
			Receive<CancelRender>(cancelRender => CancelRender());
        }

        protected abstract ITaskResult DoWork(System.Threading.CancellationTokenSource cancellationTokenSource);

        /// <summary>
        /// Uses executor matching executor type with specialization set to default
        /// </summary>
        protected ITaskResult UsingExecutor<TExecutor>(Func<TExecutor, ITaskResult> func) where TExecutor : Executor, new()
        {
            return UsingExecutor(ExecutorSpecialization.Default, func);
        }

        /// <summary>
        /// Uses executor matching executor type 
        /// </summary>
        protected ITaskResult UsingExecutor<TExecutor>(ExecutorSpecialization specialization, Func<TExecutor, ITaskResult> func) where TExecutor : Executor, new()
        {
            return ExecutorFacade.UsingExecutor(Site, WorkDefinition, LicensingStatus, func, specialization);
        }

        internal void Run()
        {
            // Sender is read here, while the Work message is still being handled, so the result
            // goes to that message's sender and not to whoever sends a later message.
            Task
                .Factory
                .StartNew(() =>
                {
                    WorkComplete resultMsg;
                    // Thread.CurrentThread is taken when Register runs, on the pool thread running
                    // DoWork; disposing the registration afterwards stops a late Cancel from
                    // aborting that thread once the work has finished.
                    using (_canceller.Token.Register(Thread.CurrentThread.Abort))
                    {
                        resultMsg = new WorkComplete(DoWork(_cancellerRender));
                    }
                    return resultMsg;
                })
                .PipeTo(Sender);
        }

        public void Cancel()
        {
            _canceller.Cancel();
        }

		private void CancelRender()
		{
			// A second CancelRender message does nothing once cancellation has already been
			// requested.
			if (_cancellerRender.IsCancellationRequested) return;
			_cancellerRender.Cancel();
		}

        #region IDisposable
        public virtual void Dispose()
        {
        }
        #endregion
    }
}
