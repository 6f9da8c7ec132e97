/*
 * Distributes work items among registered workers inside one actor. Incoming work is queued and
 * acknowledged, then Dispatch pairs queued items with idle workers that may take them. Workers
 * leave when they terminate or when their agent is removed, and any work they held is reported as
 * a fault or a cancel. Worker state changes go to the event stream and work outcomes go to the
 * status watcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Akka.Actor;
using Akka.Event;
using TeslaNb.Core.Messages;
using TeslaNb.Facade;
using TeslaNb.Facade.Messages;
using TeslaNb.Facade.State;

namespace TeslaNb.Core.Actors
{
    /// <summary>
    /// Queues work items and hands each to an idle worker that may take it; reports progress,
    /// results, faults and cancels to the status watcher. A work item no registered worker may
    /// take fails with WorkersNotFoundException.
    /// </summary>
    public class Master : ReceiveActor
    {
        /// <summary>
        /// A worker as the master sees it; Work is non-null exactly while the worker is busy, and
        /// Dispatch, Finish and Remove keep it so.
        /// </summary>
        private sealed class WorkerEntry
        {
            public string Id;
            public IActorRef Ref;
            public IDictionary<string, string> Metadata;
            public WorkPriority Priority;
            public Work Work;
        }

        private readonly IActorRef _statusWatcher;
        /// <summary>
        /// Decides from a job and a worker's metadata whether that worker may run it; MayTake
        /// treats a throw as no.
        /// </summary>
        private readonly Func<object, IDictionary<string, string>, bool> _canDelegate;
        private readonly Dictionary<string, WorkerEntry> _workers = new Dictionary<string, WorkerEntry>();
        private readonly List<Work> _pending = new List<Work>();
        /// <summary>
        /// Ids of running work that a cancel was forwarded for; Finish or Remove takes the id out
        /// and reports WorkCancel instead of the outcome.
        /// </summary>
        private readonly HashSet<ObjectId> _cancelled = new HashSet<ObjectId>();
        private readonly ILoggingAdapter _log = Context.GetLogger();

        public Master(IActorRef statusWatcher, Func<object, IDictionary<string, string>, bool> canDelegate)
        {
            _statusWatcher = statusWatcher ?? throw new ArgumentNullException(nameof(statusWatcher));
            _canDelegate = canDelegate ?? throw new ArgumentNullException(nameof(canDelegate));

            Receive<Work>(work =>
            {
                _pending.Add(work);
                // Acknowledged before Dispatch, so even work that at once fails for lack of
                // workers was first accepted.
                Sender.Tell(new WorkersApi.WorkAccepted(work.WorkId));
                Dispatch();
            });

            Receive<RegisterWorker>(m =>
            {
                // Workers resend registration while idle; a known id only updates the actor ref,
                // keeping the first metadata and priority.
                if (_workers.TryGetValue(m.WorkerId, out var known))
                {
                    known.Ref = Sender;
                    return;
                }
                _workers[m.WorkerId] = new WorkerEntry { Id = m.WorkerId, Ref = Sender, Metadata = m.Metadata ?? new Dictionary<string, string>(), Priority = m.Priority };
                Context.Watch(Sender);
                _log.Info("Worker {0} registered", m.WorkerId);
                Publish(_workers[m.WorkerId]);
                Dispatch();
            });

            Receive<WorkerRequestsWork>(m =>
            {
                // Dispatch runs over all queued work, not just for this worker; the check only
                // skips unknown or busy senders.
                if (_workers.TryGetValue(m.WorkerId, out var worker) && worker.Work == null)
                {
                    Dispatch();
                }
            });

            Receive<WorkIsDone>(m => Finish(m.WorkerId, m.WorkId, new WorkResult(m.WorkId, m.Result)));
            Receive<WorkFailed>(m => Finish(m.WorkerId, m.WorkId, new WorkFault(m.WorkId, m.Reason)));

            Receive<CancelWork>(m =>
            {
                // Queued work is dropped and reported cancelled at once; only if nothing was
                // queued is a running worker sought.
                if (_pending.RemoveAll(w => w.WorkId == m.WorkId) > 0)
                {
                    _statusWatcher.Tell(new WorkCancel(m.WorkId));
                    return;
                }
                var worker = FindWorker(m.WorkId);
                if (worker != null)
                {
                    // The watcher hears WorkCancel later, when the worker reports or is removed; a
                    // cancel for an id no worker holds is ignored.
                    _cancelled.Add(m.WorkId);
                    worker.Ref.Tell(m);
                }
            });

            Receive<CancelRender>(m => FindWorker(m.WorkId)?.Ref.Tell(m));

            Receive<WorkersInfoRequest>(_ => Sender.Tell(_workers.Values.Select(StateOf).ToArray()));

            Receive<TerminateAgentWorkers>(m =>
            {
                var agentId = m.AgentId.ToString();
                // Matches the metadata "AgentId" against the Guid's text ignoring case; the list
                // is copied because Remove changes the dictionary.
                foreach (var worker in _workers.Values.Where(w => w.Metadata.TryGetValue("AgentId", out var id) && string.Equals(id, agentId, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    // Unwatched first so the worker's later termination brings no Terminated for
                    // an entry already gone.
                    Context.Unwatch(worker.Ref);
                    Remove(worker, "agent terminated");
                }
                Sender.Tell(new Status.Success(true));
            });

            Receive<Terminated>(m =>
            {
                foreach (var worker in _workers.Values.Where(w => w.Ref.Equals(m.ActorRef)).ToList())
                {
                    Remove(worker, "worker terminated");
                }
            });
        }

        private WorkerEntry FindWorker(ObjectId workId) => _workers.Values.FirstOrDefault(w => w.Work != null && w.Work.WorkId == workId);

        private void Finish(string workerId, ObjectId workId, object report)
        {
            // Late or stale reports are ignored: an unknown worker, an idle one, or one now
            // holding other work.
            if (!_workers.TryGetValue(workerId, out var worker) || worker.Work == null || worker.Work.WorkId != workId)
            {
                return;
            }
            worker.Work = null;
            // Remove returns true when a cancel was pending, which both turns the report into
            // WorkCancel and clears the mark.
            _statusWatcher.Tell(_cancelled.Remove(workId) ? new WorkCancel(workId) : report);
            Publish(worker);
            Dispatch();
        }

        private void Remove(WorkerEntry worker, string reason)
        {
            _workers.Remove(worker.Id);
            _log.Info("Worker {0} removed: {1}", worker.Id, reason);
            if (worker.Work != null)
            {
                var workId = worker.Work.WorkId;
                _statusWatcher.Tell(_cancelled.Remove(workId)
                    ? (object)new WorkCancel(workId)
                    : new WorkFault(workId, new Exception("The worker running the work has gone: " + reason)));
                worker.Work = null;
            }
            Context.System.EventStream.Publish(new WorkerStateEvent(worker.Id, worker.Metadata, WorkerStatus.Removed, default(ObjectId)));
            // After a removal, queued work that only this worker could take now fails with
            // WorkersNotFoundException.
            Dispatch();
        }

        /// <summary>
        /// Gives queued work to idle workers, highest priority first, and fails the work no
        /// registered worker may take.
        /// </summary>
        private void Dispatch()
        {
            // The copy lets the loop change _pending; OrderByDescending is stable, so equal
            // priorities keep arrival order.
            foreach (var work in _pending.OrderByDescending(w => w.Priority).ToList())
            {
                var candidates = _workers.Values.Where(w => MayTake(w, work)).ToList();
                // Busy workers count as candidates, so work fails here only when no registered
                // worker may take it, not when all are busy.
                if (candidates.Count == 0)
                {
                    _pending.Remove(work);
                    _statusWatcher.Tell(new WorkFault(work.WorkId, new WorkersNotFoundException()));
                    continue;
                }
                // The first idle candidate in dictionary enumeration order gets the work; with
                // none idle it stays queued.
                var idle = candidates.FirstOrDefault(w => w.Work == null);
                if (idle == null)
                {
                    continue;
                }
                _pending.Remove(work);
                idle.Work = work;
                idle.Ref.Tell(work);
                _statusWatcher.Tell(new WorkInProgress(work.WorkId, idle.Id));
                Publish(idle);
            }
        }

        private bool MayTake(WorkerEntry worker, Work work)
        {
            // A worker registered as Immediate takes only Immediate work; other workers take any
            // priority canDelegate allows.
            if (worker.Priority == WorkPriority.Immediate && work.Priority != WorkPriority.Immediate)
            {
                return false;
            }
            try
            {
                return _canDelegate(work.Job, worker.Metadata);
            }
            catch (Exception e)
            {
                _log.Warning("Work {0} cannot go to worker {1}: {2}", work.WorkId, worker.Id, e.Message);
                return false;
            }
        }

        private static WorkerStateEvent StateOf(WorkerEntry worker) =>
            new WorkerStateEvent(worker.Id, worker.Metadata, worker.Work == null ? WorkerStatus.Idle : WorkerStatus.Busy, worker.Work?.WorkId ?? default(ObjectId));

        private void Publish(WorkerEntry worker) => Context.System.EventStream.Publish(StateOf(worker));
    }
}
