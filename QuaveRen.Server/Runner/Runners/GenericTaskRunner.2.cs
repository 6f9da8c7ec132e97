/*
 * Runs a task through a generic executor, cancelling it on the render token from TaskRunner, and
 * turns the executor's Uri, metadata and OperationResult into one of three task result types.
 */
using System;
using System.Threading;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Runner.Runners
{
    class GenericTaskRunner<TExecutor, TTask> : TaskRunner
        where TExecutor : GenericExecutor<TTask>, new()
        where TTask : ITaskDefinition
    {
        private Func<TeslaDb.Common.IDocumentSession> _storageFactory;
        public Func<TeslaDb.Common.IDocumentSession> StorageFactory
        {
            // With no factory set, the getter returns a new lambda that opens a session with the
            // current WorkDefinition's auth token, so it relies on the Work message having already
            // set WorkDefinition.
            get { return _storageFactory ?? (() => Storage.OpenSession(WorkDefinition.AuthToken)); }
            set { _storageFactory = value; }
        }

        public GenericTaskRunner(Servicing.IServiceProvider site) : base(site)
        {
        }
        protected override ITaskResult DoWork(CancellationTokenSource cancellationTokenSource)
        {
            return UsingExecutor<TExecutor>(Utils.GetExecutorSpecialization(StorageFactory, WorkDefinition.TaskDefinition), executor =>
            {
                // The token is the render canceller from TaskRunner.Run, so a CancelRender message
                // reaches the running executor through this callback.
                cancellationTokenSource.Token.Register(executor.Cancel);
                var result = executor.Execute();
				// Null metadata is replaced with an empty dictionary so each Get lookup below can
				// still run and use the default it is given.
				var dict = result.Metadata ?? new System.Collections.Generic.Dictionary<string, object>();
				switch (result.OperationResult) 
				{
					// A null OperationResult selects a URL result: a non-empty ReportName picks
					// the report variant with snapshot, parameters and stream length, otherwise
					// only the Uri and preview pages are kept.
					case null: 
						var reportName = dict.Get("ReportName", "");
						if (!string.IsNullOrEmpty(reportName)) 
						{
							return new Implementation.ReportTaskResult 
							{
								PrimaryUrl = result.Uri,
								ReportName = reportName,
								SnapshotId = dict.Get("SnapshotId", ""),
								Parameters = dict.Get("Parameters", new System.Collections.Generic.List<Documents.ReportParameter>()),
								Distributed = dict.Get("Distributed", true),
								StreamLength = dict.Get("StreamLength", 0L),
								PreviewPages = dict.Get("PreviewPages", 0)
							};
						}
						else 
						{
							return new Implementation.TaskResult 
							{
								PrimaryUrl = result.Uri,
								PreviewPages = dict.Get("PreviewPages", 0)
							};
						}
					// Any non-null OperationResult is unwrapped into a result carrying that value
					// and the metadata's error message.
					default: 
						return new Implementation.TaskResultBool
						{
							OperationResult = result.OperationResult.Value,
							ErrorMessage = dict.Get("ErrorMessage", "")
						};
				}
            });
        }
    }
}
