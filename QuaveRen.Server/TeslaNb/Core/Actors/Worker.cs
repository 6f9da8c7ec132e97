/*
 * Runs one work item at a time for the master, registering itself every ten seconds while idle.
 * Each item gets a child runner. The runner's WorkComplete, or a failure from the factory or a
 * throwing runner, becomes a report to the master, after which the runner is stopped, the worker
 * goes idle and asks for more.
 */
using System;
using System.Collections.Generic;
using Akka.Actor;
using Akka.Event;
using QuaveRen.Server.Implementation;
using TeslaNb.Core.Messages;
using TeslaNb.Facade.Messages;
using TeslaNb.Facade.State;

namespace TeslaNb.Core.Actors
{
    /// <summary>
    /// Registers with the master, runs each work item the master gives it in a child runner
    /// (made by the runner factory from the item's job) and reports the runner's answer:
    /// WorkComplete as done, a failure as a fault made by the exception processor.
    /// </summary>
    public class Worker : ReceiveActor
    {
        private static readonly TimeSpan RegisterInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A new id per actor instance, so a restarted worker registers as a new worker.
        /// </summary>
        private readonly string _workerId = Guid.NewGuid().ToString();
        private readonly ActorSelection _master;
        private readonly Func<Exception, TaskFault> _processException;
        private readonly Func<object, Props> _runnerFactory;
        private readonly IDictionary<string, string> _metadata;
        private readonly WorkPriority _priority;
        private readonly ILoggingAdapter _log = Context.GetLogger();
        private ICancelable _registration;
        private IActorRef _runner;
        private Work _work;

        public Worker(ActorSelection master, Func<Exception, TaskFault> processException, Func<object, Props> runnerFactory, IDictionary<string, string> metadata, WorkPriority priority)
        {
            _master = master ?? throw new ArgumentNullException(nameof(master));
            _processException = processException ?? throw new ArgumentNullException(nameof(processException));
            _runnerFactory = runnerFactory ?? throw new ArgumentNullException(nameof(runnerFactory));
            _metadata = metadata ?? new Dictionary<string, string>();
            _priority = priority;
            Idle();
        }

        protected override void PreStart()
        {
            // The registration goes to Self, not the master, so the current behaviour decides:
            // Idle forwards it, Working drops it.
            _registration = Context.System.Scheduler.ScheduleTellRepeatedlyCancelable(
                TimeSpan.Zero, RegisterInterval, Self, new RegisterWorker(_workerId, _metadata, _priority), Self);
        }

        protected override void PostStop()
        {
            _registration?.Cancel();
        }

        protected override SupervisorStrategy SupervisorStrategy()
        {
            // A runner that throws while handling the work is stopped and its work reported failed.
            var self = Self;
            // The decider uses the Self captured above; the Failure it sends is handled by Working
            // and reported as WorkFailed.
            return new OneForOneStrategy(e =>
            {
                self.Tell(new Status.Failure(e));
                return Directive.Stop;
            });
        }

        private void Idle()
        {
            Receive<RegisterWorker>(m => _master.Tell(m, Self));
            Receive<Work>(work => Start(work));
            // Cancels and failures arriving while idle belong to no work and are dropped.
            Receive<CancelWork>(_ => { });
            Receive<CancelRender>(_ => { });
            Receive<Status.Failure>(_ => { });
        }

        private void Working()
        {
            Receive<RegisterWorker>(_ => { });
            // A second item is logged and dropped, with nothing sent to the master.
            Receive<Work>(work => _log.Warning("Work {0} refused: busy with {1}", work.WorkId, _work.WorkId));
            Receive<WorkComplete>(m => Done(new WorkIsDone(_workerId, _work.WorkId, m.Result)));
            Receive<Status.Failure>(m => Done(new WorkFailed(_workerId, _work.WorkId, _processException(m.Cause))));
            // Only a cancel for the current item goes on; Forward keeps the original sender.
            Receive<CancelWork>(m => { if (m.WorkId == _work.WorkId) _runner.Forward(m); });
            Receive<CancelRender>(m => { if (m.WorkId == _work.WorkId) _runner.Forward(m); });
        }

        private void Start(Work work)
        {
            _work = work;
            // Working is entered before the runner is made, so a factory exception sent from the
            // catch meets Working's Failure handler.
            Become(Working);
            try
            {
                _runner = Context.ActorOf(_runnerFactory(work.Job));
                _runner.Tell(work, Self);
            }
            catch (Exception e)
            {
                Self.Tell(new Status.Failure(e));
            }
        }

        private void Done(object report)
        {
            _master.Tell(report, Self);
            if (_runner != null)
            {
                Context.Stop(_runner);
                _runner = null;
            }
            _work = null;
            Become(Idle);
            // The master dispatches on this request only while it sees the worker as known and
            // idle.
            _master.Tell(new WorkerRequestsWork(_workerId), Self);
        }
    }
}
