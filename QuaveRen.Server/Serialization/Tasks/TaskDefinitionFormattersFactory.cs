/*
 * Keeps a single, lazily built registry that maps task definition types to their formatters. The
 * private constructor registers one formatter instance per task type. Lookups then go either by
 * CLR type, through the dictionary, or by the formatter's TaskTypeName string, through a scan. The
 * dictionary is written only inside the constructor, which the Lazy instance runs once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Serialization.Tasks
{
	internal class TaskDefinitionFormattersFactory
	{
		/// <summary>
		/// Lazy in its default mode builds the instance only once, even when it is first reached
		/// from several threads at the same time.
		/// </summary>
		private static readonly Lazy<TaskDefinitionFormattersFactory> _instance = new Lazy<TaskDefinitionFormattersFactory>(() => new TaskDefinitionFormattersFactory());

		private readonly IDictionary<Type, ITaskDefinitionFormatter> _formatters = new Dictionary<Type, ITaskDefinitionFormatter>();

		public static TaskDefinitionFormattersFactory Instance
		{
			get { return _instance.Value; }
		}

		public ITaskDefinitionFormatter GetFormatter(string taskType)
		{
			// Linear scan over all entries; returns a formatter whose TaskTypeName equals the
			// string exactly, or null when none does.
			return _formatters.Where(x => x.Value.TaskTypeName == taskType).Select(x => x.Value).FirstOrDefault();
		}

		public ITaskDefinitionFormatter GetFormatter(Type taskType)
		{
			ITaskDefinitionFormatter formatter;
			// Only an exact registered type matches, so a subclass of a registered task type
			// returns null.
			return _formatters.TryGetValue(taskType, out formatter) ? formatter : null;
		}

		private TaskDefinitionFormattersFactory()
		{
			this.RegisterTaskFormatter<GenerateModelTask, GenerateModelTaskFormatter>();
			this.RegisterTaskFormatter<PopulateParametersTask, PopulateParametersTaskFormatter>();
			this.RegisterTaskFormatter<RenderReportTask, RenderReportTaskFormatter>();
			this.RegisterTaskFormatter<ExportDocumentTask, ExportDocumentTaskFormatter>();
			this.RegisterTaskFormatter<AuditDatabaseCleanupTask, AuditDatabaseCleanupTaskFormatter>();

			this.RegisterTaskFormatter<TestConnectionTask, TestConnectionTaskFormatter>();
			this.RegisterTaskFormatter<ExecuteDataSetQueryTask, ExecuteDataSetQueryTaskFormatter>();
			this.RegisterTaskFormatter<GetDataSetQuerySchemaTask, GetDataSetQuerySchemaFormatter>();
			this.RegisterTaskFormatter<ValidateDataSetQueryTask, ValidateDataSetQueryTaskFormatter>();
			this.RegisterTaskFormatter<GetDataSourceSchemaTask, GetDataSourceSchemaTaskFormatter>();
			this.RegisterTaskFormatter<GetPrinterOptionsTask, GetPrinterOptionsTaskFormatter>();
			this.RegisterTaskFormatter<StoredProcedureParametersTask, GetStoredProcedureParametersTaskFormatter>();

			this.RegisterTaskFormatter<SnapshotReportTask, SnapshotReportTaskFormatter>();
			this.RegisterTaskFormatter<DataSnapshotTask, DataSnapshotTaskFormatter>();
			this.RegisterTaskFormatter<DataSnapshotSortTask, DataSnapshotSortTaskFormatter>();
			this.RegisterTaskFormatter<PrintReportTask, PrintReportTaskFormatter>();
			this.RegisterTaskFormatter<LayoutDocumentTask, LayoutDocumentTaskFormatter>();
		}

		private void RegisterTaskFormatter<TTaskDefinition, TTaskDefinitionFormatter>()
			where TTaskDefinition : ITaskDefinition
			where TTaskDefinitionFormatter : ITaskDefinitionFormatter, new()
		{
			var formatter = default(TTaskDefinitionFormatter) != null
				? default(TTaskDefinitionFormatter)
				: new TTaskDefinitionFormatter();
			_formatters[typeof(TTaskDefinition)] = formatter;
		}
	}
}
