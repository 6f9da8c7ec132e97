/*
 * Base actor that runs one task off the actor thread and replies with the outcome. On a Work
 * message it stores the WorkDefinition, resolves the license status, then calls Run, which
 * executes the subclass's DoWork on a Task started with Task.Factory.StartNew and pipes a
 * WorkComplete message back to the Work message's sender. CancelWork aborts the thread running
 * DoWork through a token registration, while CancelRender only signals the token source handed to
 * DoWork, leaving the subclass to observe it. Subclasses reach executors through UsingExecutor,
 * which passes the stored site, work definition and license status to ExecutorFacade.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using Akka.Actor;

using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner.Runners
{
    /// <summary>
    /// Provides runner for executing task among actors.
    /// </summary>
    internal abstract class TaskRunner : ReceiveActor, IDisposable
    {
        private readonly IServiceProvider _site;
        /// <summary>
        /// Cancelled by CancelWork; its token drives the thread abort registered in Run rather than
        /// cooperative cancellation.
        /// </summary>
        private readonly CancellationTokenSource _canceller = new CancellationTokenSource();
        /// <summary>
        /// Cancel token for Render.Export.
        /// </summary>
        private readonly CancellationTokenSource _cancellerRender = new CancellationTokenSource();

        protected TaskRunner(IServiceProvider site)
        {
            if (site == null)
            {
                throw new ArgumentNullException("site");
            }

            _site = site;

            Receive<global::TeslaNb.Facade.State.Work>(work =>
            {
                var definition = work.Job as WorkDefinition;
                if (definition == null)
                {
                    throw new InvalidOperationException("No work definition");
                }

                // Stored before Run so DoWork and UsingExecutor can read it; a second Work message
                // would overwrite it.
                WorkDefinition = definition;

                var licenseManager = site.Get<ILicenseManager>();
                var runnerAgentId = SubjectFactory.GetAgentId(RunnerAgentRegistration.Instance);
                // A missing license manager degrades to Invalid instead of failing the work, so
                // Run still executes and the executor sees an invalid license.
                if (licenseManager != null)
                {
                    LicensingStatus = licenseManager.GetLicenseStatus(runnerAgentId);
                }
                else
                {
                    LicensingStatus = LicenseStatus.Invalid;
                    DiagContext.Runner.TraceError("Failed to obtain license manager, assuming license is invalid");
                }

                // Run has to be called inside this handler because it reads Sender, which refers
                // to the Work message's sender only while this message is being processed.
                Run();
            });

            Receive<global::TeslaNb.Facade.Messages.CancelWork>(cancel =>
            {
                Cancel();
            });

            Receive<global::TeslaNb.Facade.Messages.CancelRender>((cancelRender) =>
            {
                CancelRender();
            });
        }


        public virtual void Dispose()
        { }

        /// <summary>
        /// Gets service provider for this runner.
        /// </summary>
        /// <value>The site.</value>
        protected IServiceProvider Site
        {
            get { return _site; }
        }

        /// <summary>
        /// Gets executng task.
        /// </summary>
        /// <value>The work item.</value>
        protected WorkDefinition WorkDefinition { get; private set; }

        public LicenseStatus LicensingStatus { get; internal set; }


        /// <summary>
        /// Gets task result for execution task.
        /// </summary>
        /// <param name="cancellationTokenSource">Cancellation token source.</param>
        /// <returns>Work result. Can by null.</returns>
        protected abstract ITaskResult DoWork(CancellationTokenSource cancellationTokenSource);

        /// <summary>
        /// Prepare arguments and execute executor method
        /// using by task parameters and execution context.
        /// </summary>
        /// <typeparam name="TExecutor">Type of generic executor.</typeparam>
        /// <param name="func">Function executed with the executor.</param>
        /// <returns>Task result, specific by type of executed task.</returns>
        protected ITaskResult UsingExecutor<TExecutor>(Func<TExecutor, ITaskResult> func)
            where TExecutor : Executor, new()
        {
            return UsingExecutor(ExecutorSpecialization.Default, func);
        }

        protected ITaskResult UsingExecutor<TExecutor>(ExecutorSpecialization specialization, Func<TExecutor, ITaskResult> func)
            where TExecutor : Executor, new()
        {
            // The facade receives the stored WorkDefinition and LicensingStatus, so both overloads
            // are meaningful only after a Work message has been handled.
            return ExecutorFacade.UsingExecutor(Site, WorkDefinition, LicensingStatus, func, specialization);
        }

        internal void Run()
        {
            // Sender is read when PipeTo is called, still inside the message handler, so the reply
            // goes to the Work sender even though the task finishes later.
            Task.Factory.StartNew(() =>
            {
                // The method group binds to the worker thread at registration time, so Cancel
                // aborts the thread running DoWork; if the token is already cancelled, the
                // callback runs immediately.
                var registration = _canceller.Token.Register(Thread.CurrentThread.Abort);
                try
                {
                    // DoWork receives the render canceller rather than _canceller, so CancelRender
                    // reaches the subclass while CancelWork acts only through the abort.
                    return new global::TeslaNb.Facade.Messages.WorkComplete(DoWork(_cancellerRender));
                }
                finally
                {
                    // Disposing the registration once DoWork ends stops a later Cancel from
                    // aborting a thread that has moved on to other work.
                    registration.Dispose();
                }

            })
            .PipeTo(Sender);
            return;
        }

        public void Cancel()
        {
            _canceller.Cancel();
        }

        private void CancelRender()
        {
            // The IsCancellationRequested guard turns repeated CancelRender messages into no-ops.
            if (!_cancellerRender.IsCancellationRequested)
            {
                _cancellerRender.Cancel();
            }
        }
    }
}
