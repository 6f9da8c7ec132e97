/*
 * Maps each task definition type to a factory that builds Akka Props for a GenericTaskRunner
 * hosting the matching executor. The static constructor fills a shared dictionary once, keyed by
 * task type. Tasks registered with two executors leave the choice to ChooseEngine, which reads the
 * report engine from the work definition when the runner is created. Create is the public entry
 * point: it looks up the runtime type of the task definition and calls the stored delegate, and it
 * fails for unregistered types.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Runner.Executing;
using QuaveRen.Server.Runner.Executing.AR;
using QuaveRen.Server.Runner.Executing.DataSets;
using QuaveRen.Server.Runner.Executing.DDR;
using QuaveRen.Server.Runner.Executing.SemanticModeling;
using QuaveRen.Server.Servicing;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Runner.Runners
{
	internal static class RunnerFactory
	{
		/// <summary>
		/// Written only during static construction and read afterwards. The key is typeof(TTask) at
		/// registration and the result of GetType() at lookup.
		/// </summary>
		private static readonly Dictionary<Type, Func<IServiceProvider, WorkDefinition, Akka.Actor.Props>> RunnerCreators
			= new Dictionary<Type, Func<IServiceProvider, WorkDefinition, Akka.Actor.Props>>();

		/// <summary>
		/// Dictionary.Add throws on a repeated key, so registering the same task type twice here
		/// would make the type initializer fail. Every later use of RunnerFactory would then throw
		/// TypeInitializationException.
		/// </summary>
		static RunnerFactory()
		{
			//Renderers
			RegisterRunner<RenderReportTask, DDRRenderer, ARRenderer>();
						
			// The two ParameterPopulator types share a name, so they are qualified by namespace;
			// the DDR one comes first to fill the TDdrExecutor slot.
			RegisterRunner<PopulateParametersTask, Executing.DDR.ParameterPopulator, Executing.AR.ParameterPopulator>();
			
			//Snapshots
			RegisterRunner<SnapshotReportTask, DDRSnapshotBuilder>();
			RegisterRunner<DataSnapshotTask, DataSnapshotBuilder>();
			RegisterRunner<DataSnapshotSortTask, DataSnapshotSortExecutor>();

			//Exporters
			RegisterRunner<ExportDocumentTask, DDRExporter, ARExporter>();

			//Models
			RegisterRunner<GenerateModelTask, ModelGenerator>();
			
			//Cleanup Database
			RegisterRunner<AuditDatabaseCleanupTask, AuditDatabaseCleaner>();
			RegisterRunner<TestConnectionTask, TestConnectionExecutor>();
			RegisterRunner<ExecuteDataSetQueryTask, ExecuteQueryExecutor>();
			RegisterRunner<GetDataSetQuerySchemaTask, GetQuerySchemaExecutor>();
			RegisterRunner<StoredProcedureParametersTask, StoredProcedureParametersExecutor>();
			//Printer Options
			RegisterRunner<GetPrinterOptionsTask, GetPrinterOptionsExecutor>();
			RegisterRunner<GetDataSourceSchemaTask, GetDataSourceSchemaExecutor>();
			RegisterRunner<ValidateDataSetQueryTask, ValidateQueryExecutor>();
		    //Print report
		    RegisterRunner<PrintReportTask, PrintDdrReportExecutor, PrintArReportExecutor>();
		}

		/// <summary>
		/// The stored delegate ignores the engine and always builds a runner for this one executor.
		/// </summary>
		private static void RegisterRunner<TTask, TExecutor>()
			where TTask : ITaskDefinition
			where TExecutor : GenericExecutor<TTask>, new()
		{
			RunnerCreators.Add(typeof(TTask), Create<TTask, TExecutor>);
		}

		/// <summary>
		/// The lambda defers engine selection until Create runs, since the engine comes from each
		/// WorkDefinition rather than from the task type.
		/// </summary>
		private static void RegisterRunner<TTask, TDdrExecutor, TArExecutor>()
			where TTask : ITaskDefinition
			where TDdrExecutor : GenericExecutor<TTask>, new()
			where TArExecutor : GenericExecutor<TTask>, new()
		{
			RunnerCreators.Add(typeof(TTask), (site, work) => ChooseEngine<TTask, TDdrExecutor, TArExecutor>(site, work));
		}

		public static Akka.Actor.Props Create(IServiceProvider site, WorkDefinition workDefinition)
		{
			if (workDefinition == null)
			{
				throw new ArgumentNullException("workDefinition");
			}
			var taskType = workDefinition.TaskDefinition.GetType();
			DiagContext.Runner.TraceVerbose(string.Format("Create task runner (salt={0}) for {1} task.",
				workDefinition.TaskId.ToString(), taskType.Name));

			// A null result means no runner is registered for this type and ends in the
			// InvalidOperationException below.
			var runnerFactory = RunnerCreators.Get(taskType);
			if (runnerFactory != null)
			{
				return runnerFactory(site, workDefinition);
			}
			throw new InvalidOperationException("Unknown task type.");
		}

		private static Akka.Actor.Props ChooseEngine<TTask, TDdrExecutor, TArExecutor>(IServiceProvider site, WorkDefinition workDefinition)
			where TTask : ITaskDefinition
			where TDdrExecutor : GenericExecutor<TTask>, new()
			where TArExecutor : GenericExecutor<TTask>, new()
		{
			switch (workDefinition.GetReportEngine())
			{
				// AR and DDR each map to their own executor; any other ReportEngineType value
				// throws.
				case ReportEngineType.RdlEngineAR:
					// Props.Create takes an expression, so Akka builds the runner later, when the
					// actor is spawned, using the captured site.
					return Akka.Actor.Props.Create(() => new GenericTaskRunner<TArExecutor, TTask>(site));
				case ReportEngineType.RdlEngineDDR:
					return Akka.Actor.Props.Create(() => new GenericTaskRunner<TDdrExecutor, TTask>(site));
				default:
					throw new InvalidOperationException("Unknown renderer type");
			}
		}

		/// <summary>
		/// ReportTask is tested before ExportDocumentTask. A task definition of neither type throws
		/// ArgumentException, so a two-executor registration only works for tasks of these types.
		/// </summary>
		private static ReportEngineType GetReportEngine(this WorkDefinition workDefinition)
		{
			var reportTask = workDefinition.TaskDefinition as ReportTask;
			if (reportTask != null)
			{
				return reportTask.ReportType;
			}

			var exportTask = workDefinition.TaskDefinition as ExportDocumentTask;
			if (exportTask != null)
			{
				return exportTask.ReportType;
			}

			throw new ArgumentException("Task definition type is not supported");
		}

		/// <summary>
		/// Target for single-executor registrations; work is not used, since the runner only
		/// receives site.
		/// </summary>
		private static Akka.Actor.Props Create<TTask, TExecutor>(IServiceProvider site, WorkDefinition work)
			where TTask : ITaskDefinition
			where TExecutor : GenericExecutor<TTask>, new()
		{
			return Akka.Actor.Props.Create(() => new GenericTaskRunner<TExecutor, TTask>(site));
		}
	}
}
