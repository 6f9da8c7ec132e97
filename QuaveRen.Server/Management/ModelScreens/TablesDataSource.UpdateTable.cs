/*
 * Refreshes one table of a semantic model's relational data source view from the database. It
 * first snapshots the table's relations and logical columns into plain values. It then either
 * drops the table or compares its physical columns with the schema the database reports. On a
 * difference it removes the table and its relations and runs the generator in up to three passes:
 * the table itself, then its logical columns, then the relations that can be rebuilt. Each pass
 * builds on the view the previous one returned, and the final view replaces model.DataSourceView.
 */
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.Server.Management.Servicing;
using SchemaColumn = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column;
using TableType = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.TableType;

namespace QuaveRen.Server.Management
{
	/// <summary>
	/// The half of TablesDataSource that refreshes a table already in the view from the database
	/// (as ProcedureDataSource.UpdateProcedure does for procedures).
	/// </summary>
	internal static partial class TablesDataSource
	{
		/// <summary>
		/// A table gone from the database is removed with its relations. A table whose columns
		/// (names and types) changed is generated again, with its expression columns and the
		/// relations that still resolve. Returns false when nothing changed.
		/// </summary>
		public static bool UpdateTable(SemanticModel model, Table table)
		{
			var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
			var dataSource = dataSourceView.DataSources.First();
			string schemaName = table.DbSchemaName, tableName = table.DbTableName;

			// The snapshots copy names, descriptions and column lists out of the live objects
			// because the table and its relations are removed from the view before they are
			// rebuilt; Object is kept only so each relation can be removed.
			var relationUnits = dataSourceView.Relations.Where(x => x.DestinationTable == table || x.SourceTable == table)
				.Select(x => new { Object = x, x.Name, x.Description, x.SourceColumns, x.DestinationColumns }).ToArray();
			var logicalColumns = table.Columns.OfType<LogicalColumn>().Select(x => new { x.DbColumnName, x.FriendlyName, x.Expression, x.Description }).ToArray();

			// When FindTable returns null, the table and every relation touching it are dropped
			// and true is returned without reading a schema or calling the generator.
			if (FindTable(dataSourceView, tableName, schemaName) == null)
			{
				relationUnits.ForEach(x => dataSourceView.Relations.Remove(x.Object));
				dataSourceView.Tables.Remove(table);
				return true;
			}

			// One description serves twice: it opens the schema reader and later becomes the unit
			// the generator rebuilds.
			var description = table.Type == TableType.View
				? new ViewDescription(dataSource.Name, tableName, schemaName, table.Description)
				: new TableDescription(dataSource.Name, tableName, schemaName, table.Description);
			// The reader asks only for the schema, with the model's command timeout, while
			// connection-string tokens are processed.
			using (dataSourceView.ProcessConnectionStringTokens())
			using (var reader = description.GetData(dataSourceView, GetDataBehavior.Schema, model.GetCommandTimeout()))
			{
				// Logical columns are left out of the old side because they are expressions, while
				// the database schema lists only SchemaColumn entries; if AreSame finds the two
				// name and type lists equal, the model is left as it was.
				var oldColumns = table.Columns.Where(x => !(x is LogicalColumn)).Select(x => new ColumnComparer.Column { Name = x.DbColumnName, DataType = x.Type }).ToList();
				var newColumns = reader.GetSchema().OfType<SchemaColumn>().Select(x => new ColumnComparer.Column { Name = x.Name, DataType = x.DataType }).ToList();
				if (ColumnComparer.AreSame(oldColumns, newColumns))
					return false;
			}

			// The old table and its relations leave the view before the generator adds the table
			// again from the description.
			relationUnits.ForEach(x => dataSourceView.Relations.Remove(x.Object));
			dataSourceView.Tables.Remove(table);
			var factory = ServiceFactory.Get<IGeneratorFactory>();
			using (var state = dataSourceView.ProcessConnectionStringTokens())
			{
				var units = new[] { description };
				// GenerateUnits returns a view that is cast and reassigned, so each later pass and
				// the final assignment work on the newest view.
				dataSourceView = (RelationalDataSourceView)factory.CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), units).GenerateUnits(dataSourceView, units);
				var regenerated = dataSourceView.Tables.Find(tableName, schemaName);
				// Logical columns are rebuilt on the regenerated table from their saved
				// expressions; the friendly names are put back separately afterwards.
				var columns = logicalColumns.Select(x => new LogicalColumnDescription(dataSource.Name, regenerated, x.DbColumnName, x.Expression, x.Description)).ToArray();
				if (columns.Length != 0)
				{
					dataSourceView = (RelationalDataSourceView)factory.CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), columns).GenerateUnits(dataSourceView, columns);
					foreach (var column in logicalColumns)
						dataSourceView.Tables.Find(tableName, schemaName).Columns.Find(column.DbColumnName).FriendlyName = column.FriendlyName;
				}
				// BuildRelationDescription results that are null are filtered out, so a relation
				// that can no longer be built is not restored.
				var relations = relationUnits.Select(x => BuildRelationDescription(dataSource.Name, dataSourceView, x.Name, x.Description, x.SourceColumns, x.DestinationColumns))
					.Where(x => x != null).ToArray();
				if (relations.Length != 0)
					dataSourceView = (RelationalDataSourceView)factory.CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), relations).GenerateUnits(dataSourceView, relations);
				// The token state is handed the final view before it is disposed.
				state.DataSourceView = dataSourceView;
			}
			model.DataSourceView = dataSourceView;
			return true;
		}
	}
}
