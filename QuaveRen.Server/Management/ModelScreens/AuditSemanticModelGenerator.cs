using System;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.Server.Share;

namespace QuaveRen.DataProvider.Handlers.Builders
{
	/// <summary>
	/// Generates the semantic model of the audit database (the tables of the audit schema, with
	/// their relations), under the fixed id of the audit model.
	/// </summary>
	internal sealed class AuditSemanticModelGenerator
	{
		private readonly Guid _modelId;

		public AuditSemanticModelGenerator(Guid modelId)
		{
			_modelId = modelId;
		}

		public SemanticModel Generate(DataSource dataSource)
		{
			var relationalDataSource = (RelationalDataSource)dataSource;
			var tableNames = AuditDatabaseSchemaFactory.CreateSchema(relationalDataSource.Provider).Tables.Select(x => x.TableName).ToArray();
			var dataSourceView = DataSourceViewManager.GenerateDataSourceView(relationalDataSource, null, true, true, tableNames);
			var provider = new RelationalDataSourceViewProvider();
			var entities = dataSourceView.Tables.Select(x => (ISemanticModelUnitDescription)new EntityDescription(provider.CreateBinding(x))).ToArray();
			return provider.CreateSemanticModelGenerator().GenerateUnits(new SemanticModel(_modelId, dataSourceView), entities);
		}
	}
}
