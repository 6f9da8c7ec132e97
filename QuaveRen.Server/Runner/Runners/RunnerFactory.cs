/*
 * Maps each task definition type to a factory that builds Akka Props for a GenericTaskRunner
 * paired with the executor for that task. The static constructor fills the table once, and Create
 * looks up the runtime type of the work's task definition and invokes the matching factory. Task
 * types registered with two executors defer the choice to ChooseEngine, which picks the DDR or AR
 * executor from the report engine type carried by the task definition. The same task type can
 * therefore yield different runners for different work items.
 */
using System;
using System.Collections.Generic;

using Akka.Actor;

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
    /// <summary>
    /// Create runner new task and execute.
    /// </summary>
    internal static class RunnerFactory
    {
        /// <summary>
        /// Collection create runners.
        /// </summary>
        private static readonly Dictionary<Type, Func<IServiceProvider, WorkDefinition, Props>> RunnerCreators =
            new Dictionary<Type, Func<IServiceProvider, WorkDefinition, Props>>();

        /// <summary>
        /// Registers the runners for all known task types.
        /// </summary>
        static RunnerFactory()
        {
            // Registering the same task type twice makes Dictionary.Add throw, which fails type
            // initialization so every later Create call throws too. Three-argument registrations
            // list the DDR executor first and the AR executor second.
            RegisterRunner<RenderReportTask, DDRRenderer, ARRenderer>();
            RegisterRunner<PopulateParametersTask, Executing.DDR.ParameterPopulator, Executing.AR.ParameterPopulator>();
            RegisterRunner<SnapshotReportTask, DDRSnapshotBuilder>();
            RegisterRunner<DataSnapshotTask, DataSnapshotBuilder>();
            RegisterRunner<DataSnapshotSortTask, DataSnapshotSortExecutor>();
            RegisterRunner<ExportDocumentTask, DDRExporter, ARExporter>();
            RegisterRunner<GenerateModelTask, ModelGenerator>();
            RegisterRunner<AuditDatabaseCleanupTask, AuditDatabaseCleaner>();

            RegisterRunner<TestConnectionTask, TestConnectionExecutor>();
            RegisterRunner<ExecuteDataSetQueryTask, ExecuteQueryExecutor>();
            RegisterRunner<GetDataSetQuerySchemaTask, GetQuerySchemaExecutor>();
            RegisterRunner<StoredProcedureParametersTask, StoredProcedureParametersExecutor>();
            RegisterRunner<GetPrinterOptionsTask, GetPrinterOptionsExecutor>();
            RegisterRunner<GetDataSourceSchemaTask, GetDataSourceSchemaExecutor>();
            RegisterRunner<ValidateDataSetQueryTask, ValidateQueryExecutor>();

            RegisterRunner<PrintReportTask, PrintDdrReportExecutor, PrintArReportExecutor>();
        }

        private static void RegisterRunner<TTask, TExecutor>()
            where TTask : ITaskDefinition
            where TExecutor : GenericExecutor<TTask>, new()
        {
            // The work definition is ignored here, so a single-executor task always gets the same
            // runner type; the site is captured so each actor instance is constructed with it.
            RunnerCreators.Add(typeof(TTask), (site, work) => Props.Create<GenericTaskRunner<TExecutor, TTask>>(() => new GenericTaskRunner<TExecutor, TTask>(site)));
        }

        private static void RegisterRunner<TTask, TDdrExecutor, TArExecutor>()
            where TTask : ITaskDefinition
            where TDdrExecutor : GenericExecutor<TTask>, new()
            where TArExecutor : GenericExecutor<TTask>, new()
        {
            // The engine is chosen when the factory is invoked, not at registration, because it
            // depends on each work definition; for example, a RenderReportTask whose ReportType is
            // DDR gets a DDRRenderer runner, and one with ARDX gets an ARRenderer runner.
            RunnerCreators.Add(typeof(TTask), (site, work) =>
                                              {
                                                  return ChooseEngine<TTask, TDdrExecutor, TArExecutor>(site, work);

                                              });
        }

        /// <summary>
        /// Create runner for executing work.
        /// </summary>
        /// <param name="site">Runner site.</param>
        /// <param name="workDefinition">Work definition.</param>
        /// <returns>Runner instance.</returns>
        public static Props Create(IServiceProvider site, WorkDefinition workDefinition)
        {
            if (workDefinition == null)
            {
                throw new ArgumentNullException("workDefinition");
            }

            // The key is the concrete runtime type of the task definition, matching the
            // typeof(TTask) keys used at registration.
            var type = workDefinition.TaskDefinition.GetType();
            DiagContext.Runner.TraceVerbose(string.Format("Create task runner (salt={0}) for {1} task.", workDefinition.TaskId.ToString(), type.Name));

            var make = RunnerCreators.Get(type);
            // A null factory means the type was never registered, which is reported as an unknown
            // task type.
            if (make != null)
            {
                return make(site, workDefinition);
            }

            throw new InvalidOperationException("Unknown task type.");
        }

        private static Props ChooseEngine<TTask, TDdrExecutor, TArExecutor>(IServiceProvider site,
                                                                            WorkDefinition workDefinition)
            where TTask : ITaskDefinition
            where TDdrExecutor : GenericExecutor<TTask>, new()
            where TArExecutor : GenericExecutor<TTask>, new()
        {
            // GetReportEngine throws ArgumentException unless the task is a ReportTask or an
            // ExportDocumentTask, so two-executor registrations only work for those task kinds.
            var engineType = workDefinition.GetReportEngine();
            switch (engineType)
            {
                case ReportEngineType.ARDX:
                    return Props.Create<GenericTaskRunner<TArExecutor, TTask>>(() => new GenericTaskRunner<TArExecutor, TTask>(site));
                case ReportEngineType.DDR:
                    return Props.Create<GenericTaskRunner<TDdrExecutor, TTask>>(() => new GenericTaskRunner<TDdrExecutor, TTask>(site));
                // Any engine value other than ARDX and DDR fails here instead of falling back to a
                // default runner.
                default:
                    throw new InvalidOperationException("Unknown renderer type");
            }
        }

        private static ReportEngineType GetReportEngine(this WorkDefinition workDefinition)
        {
            var reportTask = workDefinition.TaskDefinition as ReportTask;
            if (reportTask != null)
            {
                return reportTask.ReportType;
            }

            // ExportDocumentTask gets its own check so export work can also be routed by engine
            // type.
            var exportTask = workDefinition.TaskDefinition as ExportDocumentTask;
            if (exportTask != null)
            {
                return exportTask.ReportType;
            }
            throw new ArgumentException("Task definition type is not supported");
        }
    }
}
