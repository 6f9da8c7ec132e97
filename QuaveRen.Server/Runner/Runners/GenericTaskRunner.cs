/*
 * Runs one task by giving its definition to an executor of type TExecutor and turning the
 * executor's output into a task result. DoWork opens the executor through UsingExecutor with a
 * specialization built from StorageFactory and the task definition. It then ties cancellation to
 * the executor and runs it. Finally it picks the result type from what the executor returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Remoting;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Servicing;
using GrapeCity.QuaveRen.Document;
using TeslaDb.Common;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner.Runners
{
    class GenericTaskRunner<TExecutor, TTask> : TaskRunner where TExecutor : GenericExecutor<TTask>, new() where TTask : ITaskDefinition
    {
        /// <summary>
        /// Stays null unless a caller sets StorageFactory, and the getter then falls back to a
        /// session opened with the work definition's auth token.
        /// </summary>
        private Func<IDocumentSession> _storageFactory;
        public Func<IDocumentSession> StorageFactory
        {
            get
            {
                // The fallback lambda reads WorkDefinition.AuthToken only when it is invoked, not
                // when the getter runs.
                return _storageFactory ?? new Func<IDocumentSession>(() => Storage.OpenSession(WorkDefinition.AuthToken));
            }
            set
            {
                _storageFactory = value;
            }
        }

        #region Constructors
        public GenericTaskRunner(IServiceProvider site) : base(site)
        {
        }
        #endregion

        protected override ITaskResult DoWork(CancellationTokenSource cancellationTokenSource)
        {
            return UsingExecutor<TExecutor>(Utils.GetExecutorSpecialization(StorageFactory, WorkDefinition.TaskDefinition), executor =>
            {
                // Cancelling the runner's token calls executor.Cancel, and if the token is already
                // cancelled, Register runs the callback at once.
                cancellationTokenSource.Token.Register(executor.Cancel);

                var executorResult = executor.Execute();

                // A null metadata dictionary is replaced by an empty one, so the Get calls below
                // never run against null.
                var metadata = executorResult.Metadata ?? new Dictionary<string, object>();

                // A boolean outcome takes precedence: when OperationResult is set, the URI and
                // report fields are not used.
                if (executorResult.OperationResult.HasValue)
                {
                    return new TaskResultBool
                    {
                        OperationResult = executorResult.OperationResult.Value,
                        ErrorMessage = metadata.Get("ErrorMessage", "")
                    };
                }

                var reportName = metadata.Get("ReportName", "");
                // Example: no OperationResult and ReportName "Sales" give a ReportTaskResult,
                // while an empty ReportName gives a plain TaskResult carrying only the URI and the
                // preview page count.
                if (!string.IsNullOrEmpty(reportName))
                {
                    return new ReportTaskResult
                    {
                        PrimaryUrl = executorResult.Uri,
                        ReportName = reportName,
                        SnapshotId = metadata.Get("SnapshotId", ""),
                        Parameters = metadata.Get("Parameters", new List<ReportParameter>()),
                        Distributed = metadata.Get("Distributed", true),
                        StreamLength = metadata.Get("StreamLength", 0L),
                        PreviewPages = metadata.Get("PreviewPages", 0)
                    };
                }
                else
                {
                    return new TaskResult
                    {
                        PrimaryUrl = executorResult.Uri,
                        PreviewPages = metadata.Get("PreviewPages", 0)
                    };
                }
            });
        }
    }
}
