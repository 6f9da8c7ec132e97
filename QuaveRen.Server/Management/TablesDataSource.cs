/*
 * Lists, looks up, reads and imports tables, views and SQL queries for a semantic model's
 * relational data source view, exposing them as TableContract objects keyed by a binding string.
 * The binding factory from the IGeneratorFactory service produces bindings, and DbTableName parses
 * them back into schema and table names. Reads and inserts first look the binding up among tables
 * already in the view, then fall back to the database schema or the first data source. Inserts
 * build a description, run the generator over the current view and store the regenerated view on
 * the model, inside a ProcessConnectionStringTokens scope.
 */
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Servicing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Table = QuaveRen.DataModel.RelationalProvider.Definition.Table;
using Column = QuaveRen.DataModel.RelationalProvider.Definition.Column;

namespace QuaveRen.Server.Management
{
	/// <summary>
	/// Flat description of a table-like item. Type orders the combined listing, and the converters
	/// here never set IsRestricted, so it stays false.
	/// </summary>
	public class TableContract
	{
		public string Binding { get; set; }
		public string FriendlyName;
		public TableType Type { get; set; }
		public string Description { get; set; }
		public bool IsRestricted { get; set; }
	}

	internal static partial class TablesDataSource
	{

		/// <summary>
		/// Combines base tables and views from the database schema with no filter, the procedures,
		/// and the query tables already defined in the view, then sorts by Type and FriendlyName.
		/// Cast requires each procedure item to be a TableContract.
		/// </summary>
		public static IEnumerable<TableContract> SelectTables(RelationalDataSourceView dataSourceView)
		{
			if(dataSourceView == null)
				throw new ArgumentNullException("dataSourceView");

			var providerItems = GetDbTables(dataSourceView, null);
			var tables = GetDsvTables(dataSourceView, TableType.Query);
			var procedures = ProcedureDataSource.SelectProcedures(dataSourceView).Cast<TableContract>();

			return providerItems.Concat(procedures).Concat(tables).OrderBy(x => x.Type).ThenBy(x => x.FriendlyName);
		}

		public static TableContract SelectTable(QuaveRen.DataModel.SemanticModeling.Definition.DataSourceView dsv, string binding)
		{
			return FindTable(dsv, binding);
		}

		public static TableContract SelectTable(SemanticModel model, string entityId)
		{
			var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
			// entityId must be a Guid string, and the entity's binding name is looked up among
			// tables already in the view.
			var entity = model.FindItem<Entity>(new Guid(entityId));
			return Convert(dataSourceView.Tables.Find(entity.Binding.Name));
		}

		private static TableContract FindTable(DataSourceView dataSourceView, string binding)
		{
			// The binding is split into schema and table name, which filter a schema query, and
			// null comes back when nothing matches.
			var databaseName = DbTableName.ParseFromBinding(binding);
			return FindTable(dataSourceView, databaseName.TableName, databaseName.SchemaName);
		}

		private static TableContract FindTable(DataSourceView dataSourceView, string name, string schema)
		{
			var filter = new SchemaFilter(schema, name);
			return GetDbTables(dataSourceView, filter).FirstOrDefault();
		}

		private static IEnumerable<TableContract> GetDbTables(DataSourceView dataSourceView, SchemaFilter filter)
		{
			// Only TableItem results are kept, and a null filter returns every base table and
			// view.
			return dataSourceView.GetSchema(SchemaType.Base, filter).OfType<TableItem>().Select(x => Convert(dataSourceView, x));
		}

		private static IEnumerable<TableContract> GetDsvTables(RelationalDataSourceView dataSourceView, TableType type)
		{
			// Only tables of the given type are returned; SelectTables uses this to get the query
			// tables.
			return dataSourceView.Tables.Where(table => table.Type == type).Select(Convert);
		}

		private static TableContract Convert(Table table)
		{
			// The binding factory comes from the table's own view, so the binding follows how that
			// view names tables.
			IBindingFactory bindingFactory = ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(table.DataSourceView);
			return new TableContract
			{
				Binding = bindingFactory.CreateBinding(table).Name,
				FriendlyName = table.FriendlyName,
				Type = table.Type,
				Description = table.Description
			};
		}

		private static TableContract Convert(DataSourceView dataSourceView, TableItem table)
		{
			if(table == null)
				throw new ArgumentNullException("table");

			// A View is reported as a view, and every other TableItem as a table, with an empty
			// description in both cases.
			return new TableContract
			{
				Binding = CreateTableBinding(dataSourceView, table.Schema, table.Name),
				FriendlyName = table.Name,
				Type = table is View ? TableType.View : TableType.Table,
				Description = string.Empty
			};
		}

		private static string CreateTableBinding(DataSourceView dsv, string schema, string name)
		{
			var bindingFactory = ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(dsv);
			return bindingFactory.CreateTableBinding(name, schema).Name;
		}

		public static IDataReader GetTableData(SemanticModel model, string binding, GetDataBehavior behavior)
		{
			if(model == null)
				throw new ArgumentNullException("model");

			if(string.IsNullOrEmpty(binding))
				throw new ArgumentNullException("binding");

			// Connection string tokens are processed for the life of this block while the reader
			// is created.
			using(model.DataSourceView.ProcessConnectionStringTokens())
			{
				var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
				Table table = dataSourceView.Tables.Find(binding);
				// An imported table is read through DataSourceViewManager. Otherwise the binding
				// is parsed and the table is read straight from the first data source, so tables
				// not yet imported can still be read.
				if(table != null)
					return DataSourceViewManager.GetTableData(model.DataSourceView, table, null, behavior, model.GetCommandTimeout());

				var databaseName = DbTableName.ParseFromBinding(binding);
				var description = new TableDescription(dataSourceView.DataSources[0].Name, databaseName.TableName, databaseName.SchemaName, "");

				return description.GetData(dataSourceView, behavior, model.GetCommandTimeout());
			}
		}

		public static IDataReader GetQueryData(SemanticModel model, string binding, string query, GetDataBehavior behavior)
		{
			if(model == null)
				throw new ArgumentNullException("model");

			if(string.IsNullOrEmpty(query) && string.IsNullOrEmpty(binding))
				throw new ArgumentException("The SQL query and binding cannot be null or empty together.");

			// A non-empty query takes precedence, and the binding is used only when no query is
			// given.
			if(!string.IsNullOrEmpty(query))
			{
				IDataReader result;
				using(model.DataSourceView.ProcessConnectionStringTokens())
				{
					var dataSourceView = (RelationalDataSourceView)model.DataSourceView;
					// The query runs as a logical table named "Query" against the first data
					// source.
					var tableDescription = new LogicalTableDescription(dataSourceView.DataSources.First().Name, "Query", "", query, "");
					result = tableDescription.GetData(dataSourceView, behavior, model.GetCommandTimeout());
				}
				return result;
			}
			return GetTableData(model, binding, behavior);
		}

		public static string InsertTable(SemanticModel model, string name, string description, string binding, TableType tableType)
		{
			if(model == null)
				throw new ArgumentNullException("model");

			if(string.IsNullOrEmpty(name))
				throw new ArgumentException("The table name should not be null or empty.");

		    if (string.IsNullOrEmpty(binding))
		    {
                  throw new ArgumentException("The binding cannot be empty or null to create a table.", "binding");
		    }
            
			// Only Table and View are accepted here, and logical query tables are created by
			// InsertQuery instead.
			if(tableType != TableType.View && tableType != TableType.Table)
				throw new ArgumentException("The table type should be table or view.");

			var dataSourceView = (RelationalDataSourceView)model.DataSourceView;

			var dataSource = dataSourceView.DataSources[0];

			// Importing an existing binding again refreshes it through UpdateTable and returns the
			// same binding without generating anything.
			Table existing = dataSourceView.Tables.Find(binding);
			//Update the table since the selected table is already imported.
			if(existing != null)
			{
				UpdateTable(model, existing);
				return binding;
			}

			var databaseName = DbTableName.ParseFromBinding(binding);

			// The table and schema parsed from the binding go into the description, which the
			// generator turns into units merged into the current view.
			var tableDescription = tableType == TableType.Table
									? new TableDescription(dataSource.Name, databaseName.TableName, databaseName.SchemaName, description)
									: new ViewDescription(dataSource.Name, databaseName.TableName, databaseName.SchemaName, description);
			var descriptions = new[]
			{
				tableDescription,
			};
			var generator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), descriptions);

			// The regenerated view is set on the token state first and then on the model.
			using(var state = dataSourceView.ProcessConnectionStringTokens())
				model.DataSourceView = state.DataSourceView = generator.GenerateUnits(dataSourceView, descriptions);

			return binding;
		}

		public static string InsertQuery(SemanticModel model, string name, string description, string binding, string query)
		{
			if(model == null)
				throw new ArgumentNullException("model");

			if(string.IsNullOrEmpty(name))
				throw new ArgumentException("The table name should not be null or empty.");

			if(string.IsNullOrEmpty(query) && string.IsNullOrEmpty(binding))
				throw new ArgumentException("The SQL query and binding cannot be null or empty together.");

			var dataSourceView = (RelationalDataSourceView)model.DataSourceView;

			var dataSource = dataSourceView.DataSources[0];

			// A binding that already names a table in the view returns at once, and the query is
			// ignored.
			if(!string.IsNullOrEmpty(binding))
			{
				Table existing = dataSourceView.Tables.Find(binding);
				if(existing != null)
				{
					return binding;
				}
			}

			var schemaName = "";
			// Example: if "Sales" already names a table or procedure in the empty schema, the
			// table is created under a new Guid string, and the FriendlyName set below restores
			// "Sales".
			var tableName = IsUniqueName(dataSourceView, name, schemaName) ? name : Guid.NewGuid().ToString();

			var tableDescription = new LogicalTableDescription(dataSource.Name, tableName, schemaName, query, description);
			var descriptions = new[]
			                   	{
			                   		tableDescription,
			                   	};
			var generator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), descriptions);

			using(var state = dataSourceView.ProcessConnectionStringTokens())
			{
				// The regenerated view replaces the local variable so that the lookup below finds
				// the new table.
				state.DataSourceView = dataSourceView = (RelationalDataSourceView)generator.GenerateUnits(dataSourceView,
			                                                                                      descriptions);

			}


			var table = dataSourceView.Tables.Find(tableName, schemaName);
			
			//Fix to set the original table name
			table.FriendlyName = name;
			model.DataSourceView = dataSourceView;

			// The binding is built from the regenerated view and the new table name, so it can
			// differ from the binding passed in.
			return ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(dataSourceView).CreateBinding(table).Name;
		}

		private static bool IsUniqueName(RelationalDataSourceView dataSourceView, string name, string schemaName)
		{
			// A name counts as taken if either a table or a procedure uses it in the schema.
			return dataSourceView.Tables.Find(name, schemaName) == null &&
				   ProcedureDataSource.SelectProcedure(dataSourceView, name, schemaName) == null;
		}

		private static LogicalRelationDescription BuildRelationDescription(string dataSourceName, RelationalDataSourceView dataSourceView, string name, string description, IEnumerable<Column> sourceColumns, IEnumerable<Column> targetColumns)
		{
			// Columns are resolved again against the given view, and any column that cannot be
			// found makes the whole relation null.
			var newSourceColumns = ResolveColumns(dataSourceView, sourceColumns);
			var newTargetColumns = ResolveColumns(dataSourceView, targetColumns);

			if(newSourceColumns == null || newTargetColumns == null)
				return null;

			return new LogicalRelationDescription(dataSourceName, "Sidewinder", newSourceColumns,
			                                      newTargetColumns, name, description);
		}

		private static Collection<Column> ResolveColumns(RelationalDataSourceView dataSourceView, IEnumerable<Column> oldColumns)
		{
			var newColumns = new Collection<Column>();

			// Each column is matched by its database table, schema and column name. The first miss
			// returns null, and an empty input yields an empty collection.
			foreach(var column in oldColumns)
			{
				var table = dataSourceView.Tables.Find(column.Table.DbTableName, column.Table.DbSchemaName);
				if(table == null)
					return null;

				var newColumn = table.Columns.Find(column.DbColumnName);
				if(newColumn == null)
					return null;

				newColumns.Add(newColumn);
			}

			return newColumns;
		}

		/// <summary>
		/// Within this class Column means the nested name-and-type Column, not the relational
		/// column alias.
		/// </summary>
		internal class ColumnComparer : IEqualityComparer<ColumnComparer.Column>
		{
			internal static bool AreSame(ICollection<Column> collection1, ICollection<Column> collection2)
			{
				if(collection1.Count != collection2.Count)
					return false;

				// Intersect returns distinct items, so duplicates fail the check: {A, A} against
				// {A, B} has equal counts of 2 but an intersection of 1, giving false.
				return collection1.Intersect(collection2, new ColumnComparer()).Count() == collection1.Count;
			}

			#region Implementation of IEqualityComparer<in Column>

			public bool Equals(Column x, Column y)
			{
				if(ReferenceEquals(x, y))
					return true;

				if(x == null || y == null)
					return false;

				// Two columns are equal when both name and data type match, with the data types
				// compared by ==.
				return x.Name == y.Name && x.DataType == y.DataType;
			}

			public int GetHashCode(Column parameter)
			{
				if(parameter == null)
					return 0;

				if(parameter.Name == null)
					return 0;

				// Hashing uses only Name, which agrees with Equals because equal columns share a
				// name.
				return parameter.Name.GetHashCode();
			}

			#endregion

			internal class Column
			{
				public string Name { get; set; }
				public Type DataType { get; set; }
			}
		}
	}
}
