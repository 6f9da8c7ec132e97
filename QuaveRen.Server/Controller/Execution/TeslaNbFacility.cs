/*
 * Connects the server's task store and scheduler to the TeslaNb actor framework, which distributes
 * work to remote agents. The constructor builds one actor system that holds a status watcher, a
 * chunk tracker, an agent watcher, a master and a monitor, and then creates a frontend. The master
 * is given CanDelegateWork to decide which agent workers may take which work. Enqueue loads a task
 * and builds a WorkDefinition from its cache and distribution policy, priority and auth token. It
 * records that definition in the WorkRegistry under the new work id and then asks the frontend to
 * run it. The Ask reply and later status messages reach the registry, which turns them into task
 * state changes in the data source; because callers, continuations and actors all share the
 * registry, it keeps its entries in a concurrent dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Akka.Actor;
using Akka.Event;

using Microsoft.AspNet.SignalR;

using QuaveRen.Server.Controller.Data;
using QuaveRen.Server.Controller.Journal;
using QuaveRen.Server.Controller.Remoting;
using QuaveRen.Server.Controller.Scheduling;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.RestApi;
using QuaveRen.Server.RestApi.Akka;
using TaskFault = QuaveRen.Server.Implementation.TaskFault;

using TeslaNb.Core.Actors;
using TeslaNb.Facade;
using TeslaNb.Facade.Messages;
using TeslaNb.Facade.State;

namespace QuaveRen.Server.Controller.Execution
{
    internal partial class TeslaNbFacility : Servicing.ITeslaNbFacility, IDisposable
    {
        /// <summary>
        /// Sends every WorkerStateEvent published on the actor system's event stream to all
        /// connected SignalR clients of MonitorHub.
        /// </summary>
        public class MonitorActor : ReceiveActor
        {
            public MonitorActor()
            {
                // The subscription starts when the actor is constructed, so events published
                // before the monitor actor exists are not relayed.
                Context.System
                    .EventStream
                    .Subscribe(this.Self, typeof(WorkerStateEvent));

                this.Receive<WorkerStateEvent>(this.BroadcastWorkerState);
            }

            protected override void PostStop()
            {
                base.PostStop();
                // Unsubscribing makes the event stream stop routing WorkerStateEvent to the
                // stopped actor's reference.
                Context.System
                    .EventStream
                    .Unsubscribe(this.Self, typeof(WorkerStateEvent));
            }

            private void BroadcastWorkerState(WorkerStateEvent workerState)
            {
                // updateWorkerState is a dynamic client method resolved only at runtime, so its
                // name must match the handler registered on the client side.
                GlobalHost.ConnectionManager.GetHubContext<MonitorHub>().Clients.All.updateWorkerState(workerState);
            }
        }

        /// <summary>
        /// All four arguments are required. licenseManager is a factory that CanDelegateWork calls
        /// on every check, so the manager in use can change after construction.
        /// </summary>
        public TeslaNbFacility(Data.IDataSource dataSource, QuaveRen.Server.Scheduling.IScheduler scheduler, IAgentReception agentReception, Func<ILicenseManager> licenseManager)
        {
            if (dataSource == null)
                throw new ArgumentNullException(nameof(dataSource));

            if (scheduler == null)
                throw new ArgumentNullException(nameof(scheduler));

            if (agentReception == null)
                throw new ArgumentNullException(nameof(agentReception));

            if (licenseManager == null)
                throw new ArgumentNullException(nameof(licenseManager));

            this._dataSource = dataSource;
            this._scheduler = scheduler;
            this._licenseManager = licenseManager;

            // The registry and status watcher are created before the master because the master's
            // Props closure captures the status watcher reference.
            this._actorSystem = WorkersApi.CreateActorSystem(config: null);
            this._workRegistry = new WorkRegistry(dataSource);
            this._statusWatcher = this._actorSystem.ActorOf(
                Props.Create(() => new StatusWatcher(this._workRegistry)),
                name: "status-watcher");
            // The chunk tracker, agent watcher and monitor references are not kept; actors reach
            // each other by path, so AgentWorkersWatcher depends on the master keeping the name
            // "master".
            var chunkTracker = this._actorSystem.ActorOf(
                Props.Create(() => new ChunkTracker()),
                name: "chunk-tracker");
            var agentWatcher = this._actorSystem.ActorOf(
                Props.Create(() => new AgentWorkersWatcher(agentReception)),
                name: "agent-watcher");
            // The master gets CanDelegateWork as a delegate, so license and allowed-agent checks
            // run inside the master's processing.
            var master = this._actorSystem.ActorOf(
                Props.Create(() => new Master(this._statusWatcher, this.CanDelegateWork)),
                name: "master");
            var monitor = this._actorSystem.ActorOf(
                Props.Create<MonitorActor>(),
                name: "monitor");
            this._frontend = WorkersApi.CreateFrontEnd(this._actorSystem);
        }

        public ActorSystem ActorSystem => this._actorSystem;

        /// <summary>
        /// A single query projects only the task data and three job fields; the remaining steps
        /// turn that row into TeslaNb work.
        /// </summary>
        public void Enqueue(Guid taskId)
        {
            var task = this._dataSource.Query((IQueryable<TaskEntry> m) => (
                    from taskEntry in m
                    where taskEntry.Id == taskId
                    select new
                    {
                        data = taskEntry.Task.Data,
                        accessionCode = taskEntry.JobEntry.AccessionCode,
                        scheduledTime = taskEntry.JobEntry.ScheduledTime,
                        priority = taskEntry.JobEntry.JobEntryPriority
                    }).FirstOrDefault());

            // Rebuilds the typed task definition from its stored data through the accession code's
            // FromData extension.
            var taskDefinition = task.accessionCode.FromData(task.data);
            // Gives null for task types other than report and export document tasks.
            var policy = this.GetTaskPolicy(taskDefinition, task.accessionCode, task.scheduledTime);
            var authToken = GetAuthToken(taskDefinition);
            // The stored priority is cast to JobEntryPriority; a value outside the four known
            // members throws here, before anything is registered or sent.
            var priority = ConvertJobPriority((JobEntryPriority)task.priority);
            var taskDefinitionToSend = new Implementation.WorkDefinition(taskId, taskDefinition, policy, task.accessionCode, authToken);
            var work = WorkersApi.NewWork(taskDefinitionToSend, priority);
            // The registration happens before Ask so that the accepted or rejected reply and early
            // status messages can resolve this work id; TryAdd ignores a duplicate work id.
            this._workRegistry.AddWork(work.WorkId, taskDefinitionToSend);

            var strBuilder = new StringBuilder();
            strBuilder.Append("Delegating task ");
            strBuilder.Append(taskId.ToString());
            strBuilder.Append(" for agents ");
            strBuilder.Append(String.Join(", ", taskDefinition.AllowedAgents));
            strBuilder.Append(" to TeslaNb, assigned work id ");
            strBuilder.Append(work.WorkId.ToString());

            DiagContext.Controller.TraceVerbose(strBuilder.ToString());

            // The reply is handled in a continuation after Enqueue has returned. Accepted work
            // marks the task accepted. Rejected work is removed and the task fails with an
            // InternalServerError fault. Any other reply leaves the entry registered.
            this._frontend.Ask(work).ContinueWith(t =>
            {
                DiagContext.Controller.TraceVerbose("Received response from TeslaNb frontend");
                if (t.Result is WorkersApi.WorkAccepted accepted)
                {
                    this._workRegistry.AcceptWork(accepted.WorkId);
                }
                if (t.Result is WorkersApi.WorkRejected rejected)
                {
                    DiagContext.Controller.TraceError("Work " + rejected.WorkId.ToString() + " rejected by TeslaNb");
                    this._workRegistry.WorkFailed(rejected.WorkId, new TaskFault() { Message = "Task was rejected", ErrorCode = "InternalServerError" });
                }
            });
        }

        /// <summary>
        /// FindWork gives default(ObjectId) when the task has no registered work, for example after
        /// completion removed it, and then nothing is sent. The task state changes only when
        /// WorkCancel later reaches StatusWatcher.
        /// </summary>
        public void Cancel(Guid taskId)
        {
            var workId = this._workRegistry.FindWork(taskId);
            if (workId != default(ObjectId))
            {
                this._frontend.Tell(new CancelWork(workId));
            }
        }


        /// <summary>
        /// Resolves the request to its job's task entries and treats the first entry as the render
        /// task; only that one task is targeted, with CancelRender instead of CancelWork.
        /// </summary>
        public void CancelRender(Guid requestId)
        {
            var job = this._dataSource.Query<JobRequest, ICollection<TaskEntry>>(jobRequests =>
            {
                return (
                   from jobRequest in jobRequests
                   where jobRequest.Id == requestId
                   select jobRequest.JobEntry.TaskEntries
                ).FirstOrDefault();
            });
            // job is null when no request matches, and the null-conditional then gives a null
            // renderTask, so nothing is sent.
            var renderTask = job?.FirstOrDefault();
            if (renderTask != null)
            {
                var workId = this._workRegistry.FindWork(renderTask.Id);
                if (workId != default(ObjectId))
                {
                    this._frontend.Tell(new CancelRender(workId));
                }
            }
        }

        /// <summary>
        /// Disposing the actor system stops every actor it created, which also runs
        /// MonitorActor.PostStop and its unsubscribe.
        /// </summary>
        public void Dispose()
        {
            if (this._actorSystem != null)
            {
                this._actorSystem.Dispose();
            }
        }

        private partial class WorkRegistry
        {
            private readonly Data.IDataSource _dataSource;
            /// <summary>
            /// Maps TeslaNb work ids to the definitions that were sent. An entry lives from AddWork
            /// until completion or failure removes it, and its TaskId links the work back to the
            /// data source row.
            /// </summary>
            private readonly ConcurrentDictionary<ObjectId, Implementation.WorkDefinition> _workDefinitions = new ConcurrentDictionary<ObjectId, Implementation.WorkDefinition>();

            public WorkRegistry(Data.IDataSource dataSource)
            {
                if (dataSource == null)
                    throw new ArgumentNullException(nameof(dataSource));

                this._dataSource = dataSource;
            }

            public void AddWork(ObjectId workId, Implementation.WorkDefinition definition)
            {
                this._workDefinitions.TryAdd(workId, definition);
            }

            /// <summary>
            /// Only looks the work up without removing it; an unknown work id resolves to
            /// Guid.Empty and is ignored.
            /// </summary>
            public void AcceptWork(ObjectId workId)
            {
                var taskId = this.ResolveTaskId(workId);
                if (taskId != Guid.Empty)
                {
                    this._dataSource.SetAcceptedStatus(taskId);
                }
            }

            /// <summary>
            /// Only the caller whose TryRemove succeeds updates the task, so a repeated result or
            /// fault for the same work id changes the task at most once.
            /// </summary>
            public void WorkCompleted(ObjectId workId, ITaskResult result)
            {
                RemoveWork(workId, (taskId) => this._dataSource.CompleteTask(taskId, result, cancelled: false));
            }

            public void WorkInProgress(ObjectId workId)
            {
                var taskId = this.ResolveTaskId(workId);
                if (taskId != Guid.Empty)
                {
                    this._dataSource.SetExecutingStatus(taskId);
                }
            }

            /// <summary>
            /// Runs updateTaskState only when this call actually removed the entry, with the task
            /// id taken from the removed definition.
            /// </summary>
            private void RemoveWork(ObjectId workId, Action<Guid> updateTaskState)
            {
                Implementation.WorkDefinition definition;
                if (this._workDefinitions.TryRemove(workId, out definition))
                {
                    updateTaskState(definition.TaskId);
                }
            }

            /// <summary>
            /// WorkersNotFoundException becomes a NoAgentsAvailable fault with a fixed message. Any
            /// other exception becomes a fault built from its details, with no error code. Any
            /// other reason is passed on as ITaskResult, or as null when it is not one.
            /// </summary>
            public void WorkFailed(ObjectId workId, Object reason)
            {
                RemoveWork(workId, (taskId) =>
                {
                    ITaskResult result;
                    if (reason is Exception exp)
                    {
                        if (reason is WorkersNotFoundException)
                        {
                            result = TaskFault.Create(new System.ServiceModel.ExceptionDetail(new Exception("No licensed agents available to proceed the request")), ErrorCodes.NoAgentsAvailable, (String[])null);
                        }
                        else
                        {
                            result = TaskFault.Create(new System.ServiceModel.ExceptionDetail(exp), (String)null, (String[])null);
                        }
                    }
                    else
                    {
                        result = reason as ITaskResult;
                    }
                    this._dataSource.FailTask(taskId, result);
                });
            }

            /// <summary>
            /// Scans every entry, so the cost grows with the number of outstanding works. With no
            /// match, FirstOrDefault gives a default pair whose Key is default(ObjectId), the value
            /// that callers test for.
            /// </summary>
            public ObjectId FindWork(Guid taskId)
            {
                return this._workDefinitions.FirstOrDefault(d => d.Value.TaskId == taskId).Key;
            }

            /// <summary>
            /// Gives Guid.Empty when the lookup finds no definition, which AcceptWork and
            /// WorkInProgress use to skip unknown work.
            /// </summary>
            private Guid ResolveTaskId(ObjectId workId)
            {
                return this._workDefinitions
                    .Get(workId)
                    .IfNotNull(def => def.TaskId, @default: Guid.Empty);
            }
        }

        /// <summary>
        /// Receives the status messages that the master sends to this reference. It logs each one
        /// and passes it to the matching registry call, which updates the task row.
        /// </summary>
        private class StatusWatcher : ReceiveActor
        {
            public StatusWatcher(WorkRegistry updater)
            {
                var log = Akka.Event.Logging.GetLogger(Context);
                this.Receive<WorkInProgress>(workInProgress =>
                {
                    log.Info("Received work in progress for work {0} on worker {1}", workInProgress.WorkId.ToString(), workInProgress.WorkerId.ToString());
                    updater.WorkInProgress(workInProgress.WorkId);
                });

                this.Receive<WorkResult>(workResult =>
                {
                    log.Info("Received work result for work {0}", workResult.WorkId.ToString());
                    // A result that is not an ITaskResult reaches WorkCompleted as null.
                    updater.WorkCompleted(workResult.WorkId, workResult.Result as ITaskResult);
                });

                this.Receive<WorkFault>(workFault =>
                {
                    log.Info("Received work fault for work {0}", workFault.WorkId.ToString());
                    updater.WorkFailed(workFault.WorkId, workFault.Reason);
                });

                this.Receive<WorkCancel>(workCanceled =>
                {
                    log.Info("Received work canceled for work {0}", workCanceled.WorkId.ToString());
                    updater.WorkCancelled(workCanceled.WorkId);
                });
            }
        }

        /// <summary>
        /// Handles agent lifecycle messages by registering, notifying or unregistering the agent
        /// through agentReception, and replies to the sender each time.
        /// </summary>
        private sealed class AgentWorkersWatcher : ReceiveActor
        {
            public AgentWorkersWatcher(IAgentReception agentReception)
            {
                var log = Akka.Event.Logging.GetLogger(Context);
                // Translates the server's request type into the facade's WorkersInfoRequest, asks
                // the master and relays whatever comes back to the original sender.
                this.ReceiveAsync<Implementation.WorkersInfoRequest>(async m =>
                {
                    var workersInfo = await Context.ActorSelection("/user/master").Ask(new TeslaNb.Facade.Messages.WorkersInfoRequest());

                    this.Sender.Tell(workersInfo);
                });

                this.Receive<AgentState>(agentState =>
                {
                    // A status that none of these cases handles gets no reply, so a sender waiting
                    // on Ask receives nothing.
                    switch (agentState.Status)
                    {
                        case AgentStatus.Initialized:
                            {
                                // The registration is created here and returned to the agent as a
                                // data contract.
                                var registration = agentReception.Register(agentState);
                                log.Info("Agent {0} was registered", registration.Id.ToString());
                                this.Sender.Tell(registration.ToDataContract());
                            }
                            break;
                        case AgentStatus.Online:
                        case AgentStatus.Busy:
                        case AgentStatus.Offline:
                            {
                                try
                                {
                                    log.Info("Agent {0} is {1}", agentState.Id.ToString(), agentState.Status);
                                    agentReception.Notify(agentState);
                                    // For Offline, the TerminateAgentWorkers request to the master
                                    // is not awaited, so Success is sent without waiting for the
                                    // master's answer.
                                    if (agentState.Status == AgentStatus.Offline)
                                    {
                                        //Stop jobs
                                        Context.ActorSelection("/user/master")
                                            .Ask(new TeslaNb.Facade.Messages.TerminateAgentWorkers(agentState.Id));
                                    }
                                    this.Sender.Tell(new Akka.Actor.Status.Success(true));
                                }
                                catch (AgentIsNotRegisteredException)
                                {
                                    log.Info("Agent {0} was not registered", agentState.Id.ToString());
                                    // Notify throws this for an agent that reception does not
                                    // know, and the agent receives a fault message instead of
                                    // Success.
                                    this.Sender.Tell(new AgentIsNotRegisteredFault());
                                }
                            }
                            break;
                        case AgentStatus.Unregister:
                            {
                                // The registration is rebuilt from the agent id alone, since no
                                // stored registration is looked up here.
                                agentReception.Unregister(new RemoteAgentRegistration(agentState.Id), agentState);
                                this.Sender.Tell(new Akka.Actor.Status.Success(true));
                                log.Info("Agent {0} was unregistered", agentState.Id.ToString());
                            }
                            break;
                    }
                });
            }
        }

        /// <summary>
        /// Builds the cache and distribution policy from the scheduler's policy for the report and
        /// accession code. If no cache policy is found, it uses default priority and the default
        /// absolute expiration from settings. Expiration is computed from the scheduled time in
        /// UTC.
        /// </summary>
        private ITaskPolicy GetTaskPolicy(ITaskDefinition taskDefinition, String accessionCode, DateTime scheduledTime)
        {
            var reportId = (taskDefinition as ReportTask).IfNotNull(task => task.ReportId);
            if (reportId == null)
            {
                reportId = (taskDefinition as ExportDocumentTask).IfNotNull(task => task.ReportId);
            }
            if (reportId == null)
            {
                return null;
            }

            // Keeps only the text before the first dot, so "Monthly.Sales.rdl" becomes "Monthly".
            reportId = reportId.Split('.')[0]; // Removing extension

            var policy = this._scheduler.Select(new AccessionCodePolicyQuery(reportId, accessionCode));
            var cachePolicy = policy.IfNotNull(p => p.CachePolicy);
            if (cachePolicy == null)
            {
                cachePolicy = new Implementation.CachePolicy
                {
                    Priority = Server.Caching.CacheItemPriority.Default,
                    Expiration = new ExpirationRule(Settings.CacheDefaultAbsoluteExpiration)
                };
            }

            var expirationRule = cachePolicy.Expiration ?? new ExpirationRule();
            // A rule that produces something other than an Expiration falls back to a default
            // Expiration.
            var expiration = expirationRule.CreateExpiration(scheduledTime.ToUniversalTime()) as Expiration;

            if (expiration == null)
            {
                expiration = new Expiration();
            }

            // The distribution is null when there is no policy or no distribution. Methods that
            // convert to null are filtered out, so the array can end up empty.
            var taskDistribution = policy
                .IfNotNull(p => p.Distribution)
                .IfNotNull(distribution => new TaskDistribution
                {
                    Methods = distribution.Methods
                        .Select(x => ConvertDistributionMethod(x))
                        .Where(x => x != null)
                        .ToArray()
                });

            return new Implementation.TaskPolicy(
                cacheInfo: new Implementation.TaskCachePolicy(cachePolicy.Priority, expiration),
                distribution: taskDistribution);
        }

        /// <summary>
        /// Only email and file share methods convert. Email needs recipients, which are joined with
        /// commas by JoinEscaped; file share needs a non-empty path. Every other case gives null.
        /// </summary>
        private static ITaskDistributiveMethod ConvertDistributionMethod(QuaveRen.Server.Scheduling.DistributionMethod method)
        {
            switch (method)
            {
                case QuaveRen.Server.Scheduling.EMailDistribution eMailDistribution:
                    if (eMailDistribution.To == null)
                        return null;

                    return new TaskEMailDistributiveMethod()
                    {
                        To = eMailDistribution.To.JoinEscaped(','),
                        Subject = eMailDistribution.Subject,
                        MessageBody = eMailDistribution.MessageBody,
                        AsLink = eMailDistribution.AsLink,
                        AsAttachment = eMailDistribution.AsAttachment,
                        BaseUri = eMailDistribution.BaseUri,
                        AttachmentTemplate = eMailDistribution.AttachmentTemplate
                    };

                case QuaveRen.Server.Scheduling.FileShareDistribution fileShareDistribution:
                    if (String.IsNullOrEmpty(fileShareDistribution.Path))
                        return null;

                    return new TaskFileShareDistributiveMethod()
                    {
                        ExtensionBehavior = fileShareDistribution.ExtensionBehavior,
                        ExistingBehavior = fileShareDistribution.ExistingBehavior,
                        FileName = fileShareDistribution.FileName,
                        Password = fileShareDistribution.Password,
                        Path = fileShareDistribution.Path,
                        User = fileShareDistribution.User
                    };

                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps each of the four job priorities one-to-one onto the work priority with the same
        /// name.
        /// </summary>
        private static WorkPriority ConvertJobPriority(JobEntryPriority priority)
        {
            switch (priority)
            {
                case JobEntryPriority.Low:
                    return WorkPriority.Low;

                case JobEntryPriority.Normal:
                    return WorkPriority.Normal;

                case JobEntryPriority.High:
                    return WorkPriority.High;

                case JobEntryPriority.Immediate:
                    return WorkPriority.Immediate;

                default:
                    throw new Exception("Unknow job priority");
            }
        }

        private static string GetAuthToken(ITaskDefinition taskDefinition)
        {
            // Only a RenderReportTask contributes its impersonation roles; for any other task,
            // CreateAgentToken receives null.
            return Security.AgentAuthorization.CreateAgentToken((taskDefinition as RenderReportTask).IfNotNull(c => c.ImpersonateRoles));
        }

        /// <summary>
        /// The master calls this for a work and worker pair. The worker's metadata must carry an
        /// AgentId that parses as a Guid; a missing or malformed value refuses the worker. After
        /// the license check, an empty allowed-agents list accepts any licensed agent, and
        /// otherwise the agent must be listed.
        /// </summary>
        private Boolean CanDelegateWork(Object workDefinition, IDictionary<String, String> workerMetadata)
        {
            if (workDefinition == null)
            {
                throw new ArgumentNullException(nameof(workDefinition));
            }
            if (workerMetadata == null)
            {
                throw new ArgumentNullException(nameof(workerMetadata));
            }

            Guid agentId;

            if (!Guid.TryParse(workerMetadata.IfNotNull(x => x.Get("AgentId")), out agentId))
            {
                return false;
            }

            // The licence manager registered at the time of the check.
            var status = this._licenseManager().GetLicenseStatus(agentId);

            // Expired licenses are still accepted; any status other than Activated or Expired refuses
            // the agent.
            if (status != LicenseStatus.Activated && status != LicenseStatus.Expired)
            {
                return false;
            }

            ITaskDefinition taskDefinition = (workDefinition as Implementation.WorkDefinition).IfNotNull(x => x.TaskDefinition);

            // Work that is not an Implementation.WorkDefinition gives a null taskDefinition and is
            // accepted for any licensed agent.
            if (taskDefinition == null || taskDefinition.AllowedAgents.Count == 0)
            {
                return true;
            }

            return taskDefinition.AllowedAgents.Contains(agentId);
        }

        private readonly Data.IDataSource _dataSource;
        private readonly ActorSystem _actorSystem;
        private readonly QuaveRen.Server.Scheduling.IScheduler _scheduler;
        /// <summary>
        /// Entry point into TeslaNb for new work, cancellations and render cancellations.
        /// </summary>
        private readonly IActorRef _frontend;
        private readonly IActorRef _statusWatcher;
        private readonly WorkRegistry _workRegistry;
        /// <summary>
        /// Called on each CanDelegateWork check.
        /// </summary>
        private readonly Func<ILicenseManager> _licenseManager;
    }
}
