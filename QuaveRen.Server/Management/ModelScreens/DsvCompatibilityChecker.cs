using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using SchemaColumn = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column;

namespace QuaveRen.Server.Management.DsvCompatibilityChecking
{
	/// <summary>
	/// Checks that a data source view read from another database (a changed connection string)
	/// still holds what the current view uses: each database table and view with its columns,
	/// each stored procedure with the columns it returns for the model's parameter values.
	/// </summary>
	internal sealed class DsvCompatibilityChecker
	{
		private readonly IProcedureParametersProvider _parametersProvider;
		private readonly IProcedureColumnsProvider _columnsProvider;

		public DsvCompatibilityChecker(IProcedureParametersProvider parametersProvider, IProcedureColumnsProvider columnsProvider)
		{
			if (parametersProvider == null)
				throw new ArgumentNullException("parametersProvider");
			if (columnsProvider == null)
				throw new ArgumentNullException("columnsProvider");
			_parametersProvider = parametersProvider;
			_columnsProvider = columnsProvider;
		}

		/// <summary>
		/// Throws an exception naming every missing table, view, procedure and column.
		/// </summary>
		public void Check(RelationalDataSourceView currentDsv, RelationalDataSourceView newDsv, int? commandTimeout)
		{
			var errors = new List<string>();
			foreach (var table in currentDsv.Tables)
			{
				if (table is LogicalTable)
					continue;

				IEnumerable<string> newColumns;
				if (table is StoredProcedureTable)
				{
					var parameters = _parametersProvider.GetParameters(currentDsv, table.DbSchemaName, table.DbTableName)
						.ToDictionary(x => x.Key, x => LiteralValue(x.Value.Value));
					try
					{
						newColumns = _columnsProvider.GetColumns(table.DbSchemaName, table.DbTableName, parameters, commandTimeout).Select(x => x.Name).ToList();
					}
					catch (Exception ex)
					{
						errors.Add(string.Format("The procedure {0} cannot be run: {1}", new DbTableName(table.DbSchemaName, table.DbTableName), ex.Message));
						continue;
					}
				}
				else
				{
					var newTable = newDsv.Tables.Find(table.DbTableName, table.DbSchemaName);
					if (newTable == null)
					{
						errors.Add(string.Format("The table {0} is not in the database.", new DbTableName(table.DbSchemaName, table.DbTableName)));
						continue;
					}
					newColumns = newTable.Columns.Select(x => x.DbColumnName).ToList();
				}

				foreach (var column in table.Columns.Where(x => !(x is LogicalColumn) && !newColumns.Contains(x.DbColumnName)))
					errors.Add(string.Format("The column {0} of {1} is not in the database.", column.DbColumnName, new DbTableName(table.DbSchemaName, table.DbTableName)));
			}

			if (errors.Count != 0)
				throw new InvalidOperationException(string.Join("<br/>", errors.ToArray()));
		}

		/// <summary>
		/// A parameter value the model gives as a literal is passed on; any other gives DBNull.
		/// </summary>
		private static object LiteralValue(Expression expression)
		{
			var literal = expression == null ? null : expression.Node as LiteralNode;
			return literal == null || literal.Value == null ? DBNull.Value : literal.Value;
		}
	}

	/// <summary>
	/// The parameters of a procedure as the model's entity bound to it gives them (type and value,
	/// the default value when there is no value).
	/// </summary>
	internal sealed class ProcedureParametersProvider : IProcedureParametersProvider
	{
		private readonly SemanticModel _model;

		public ProcedureParametersProvider(SemanticModel model)
		{
			if (model == null)
				throw new ArgumentNullException("model");
			_model = model;
		}

		public IDictionary<string, KeyValuePair<DataType, Expression>> GetParameters(DataSourceView dataSourceView, string schema, string name)
		{
			var result = new Dictionary<string, KeyValuePair<DataType, Expression>>();
			var table = ((RelationalDataSourceView)dataSourceView).Tables.Find(name, schema);
			var entity = table == null ? null : _model.Entities.FirstOrDefault(x => x.Binding != null && ((RelationalDataSourceView)dataSourceView).Tables.Find(x.Binding.Name) == table);
			if (entity == null)
				return result;
			foreach (var parameter in entity.Parameters)
				result[parameter.Name] = new KeyValuePair<DataType, Expression>(parameter.Type, parameter.Value ?? parameter.DefaultValue);
			return result;
		}
	}

	/// <summary>
	/// The columns a procedure of a data source view's database returns (read with SchemaOnly).
	/// </summary>
	internal sealed class ProcedureColumnsProvider : IProcedureColumnsProvider
	{
		private readonly RelationalDataSourceView _dataSourceView;

		public ProcedureColumnsProvider(RelationalDataSourceView dataSourceView)
		{
			if (dataSourceView == null)
				throw new ArgumentNullException("dataSourceView");
			_dataSourceView = dataSourceView;
		}

		public IEnumerable<SchemaColumn> GetColumns(string schema, string name, IDictionary<string, object> parameters, int? commandTimeout)
		{
			var description = new ProcedureDescription(_dataSourceView.DataSources[0].Name, name, schema,
				parameters.Select(x => new ProcedureParameterDescription(x.Key, x.Value)));
			using (var reader = description.GetData(_dataSourceView, GetDataBehavior.Schema, commandTimeout))
				return reader.GetSchema().OfType<SchemaColumn>().ToList();
		}
	}
}
