/*
 * Lists, looks up, adds, refreshes and runs stored procedures held in a semantic model's
 * relational data source view. Read paths query procedure schema from the view through GetSchema,
 * either unfiltered or filtered by schema and name, and turn each Procedure into a
 * ProcedureContract with a binding and per-parameter support flags. Write paths build generation
 * units, run a data source view generator inside a ConnectionStringFacility token scope, hand the
 * regenerated view back to that scope's state, and then assign it to model.DataSourceView. Every
 * method works against the first data source of the view. UpdateProcedure compares stored
 * parameters and result columns with the live schema and rebuilds the procedure and its relations
 * only when they differ.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Serialization;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation;
using QuaveRen.DataModel.RelationalProvider.Generation.DataSourceViewTools;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.Server.Management.Resources;
using QuaveRen.Server.Management.Servicing;
using Column = QuaveRen.DataModel.RelationalProvider.Definition.Column;
using Table = QuaveRen.DataModel.RelationalProvider.Definition.Table;
using SchemaColumn = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column;
using Parameter = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Parameter;

namespace QuaveRen.Server.Management.Data
{
	internal static class ProcedureDataSource
	{
		
		/// <summary>
		/// The select is deferred, so procedures are converted one by one as the caller enumerates
		/// the sequence.
		/// </summary>
		public static System.Collections.Generic.IEnumerable<ProcedureContract> SelectProcedures(DataSourceView dataSourceView)
		{
			return from x in GetSchema(dataSourceView, null)
						 select Convert(dataSourceView, x);
		}

		/// <summary>
		/// The binding is split into schema and procedure name before the lookup; the result is
		/// null when nothing matches.
		/// </summary>
		public static ProcedureContract SelectProcedure(DataSourceView dataSourceView, string binding)
		{
			return FindProcedure(dataSourceView, binding);
		}

		public static ProcedureContract SelectProcedure(DataSourceView dataSourceView, string name, string schema)
		{
			return FindProcedure(dataSourceView, name, schema);
		}

		/// <summary>
		/// A parameter is supported when its mode has the In bit set and its CLR type is one of the
		/// scalar types accepted below.
		/// </summary>
		private static bool IsSupportedParameter(Parameter parameter)
		{
			return (parameter.Mode & ParameterMode.In) != 0 && IsSupportedParameterType(parameter.DataType);
		}

		/// <summary>
		/// A null type is rejected before Type.GetTypeCode is called. Types that map to
		/// TypeCode.Object, such as Guid or byte[], fall to the default branch and are unsupported.
		/// </summary>
		private static bool IsSupportedParameterType(Type type)
		{
			if (type == null)
			{
				return false;
			}
			TypeCode tc = Type.GetTypeCode(type);
			switch (tc)
			{
				case TypeCode.Boolean:
				case TypeCode.Char:
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
				case TypeCode.DateTime:
				case TypeCode.String:
					return true;
				default:
					return false;
			}
		}

		private static ProcedureContract FindProcedure(DataSourceView dataSourceView, string binding)
		{
			// DbTableName is used here only to split the binding into schema and procedure name.
			DbTableName temporaryTableName = DbTableName.ParseFromBinding(binding);
			return FindProcedure(dataSourceView, temporaryTableName.TableName, temporaryTableName.SchemaName);
		}
			
		private static ProcedureContract FindProcedure(DataSourceView dataSourceView, string name, string schema)
		{
			// Returns the first procedure the filtered schema query yields, or null.
			return (from x in GetSchema(dataSourceView, new SchemaFilter(schema, name))
							select Convert(dataSourceView, x)).FirstOrDefault();
		}
			
		/// <summary>
		/// If the binding names a procedure already in the view, the procedure is refreshed through
		/// UpdateProcedure and the input binding is returned unchanged; name is not applied in that
		/// case. Otherwise a single procedure unit is generated, its FriendlyName is set from name,
		/// and a newly created binding name is returned, which can differ from the input binding.
		/// </summary>
		public static string InsertProcedure(SemanticModel model, string name, string description, string binding, IEnumerable<ProcedureParameterDescription> parameters)
		{
			if (model == null)
			{
				throw new ArgumentNullException("model");
			}
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("The table name cannot be null or empty.");
			}
			if (string.IsNullOrEmpty(binding))
			{
				throw new ArgumentException("The procedure binding cannot be null or empty.");
			}
				
			// The casts and the index require a relational view with at least one data source;
			// that first data source owns the generated unit.
			RelationalDataSourceView dataSourceView = (RelationalDataSourceView)model.DataSourceView;
			DataSource dataSource = dataSourceView.DataSources[0];

			DbTableName temporary = DbTableName.ParseFromBinding(binding);
			string schemaName = temporary.SchemaName;
			string procedureName = temporary.TableName;
			StoredProcedureTable procedure = (StoredProcedureTable)dataSourceView.Tables.Find(procedureName, schemaName);
			if (procedure != null)
			{
				UpdateProcedure(model, procedure, parameters);
				return binding;
			}
				
			ProcedureDescription description1 = new ProcedureDescription(dataSource.Name, procedureName, schemaName, parameters);
			ProcedureDescription[] units = new ProcedureDescription[] {description1};
				
			IDataSourceViewGenerator generator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), units);
			// The generator runs inside the token scope, and the regenerated view is handed back
			// to the state before the scope is disposed.
			using (ConnectionStringFacility.IDataSourceViewState state = ConnectionStringFacility.ProcessConnectionStringTokens(dataSourceView))
			{
				dataSourceView = (RelationalDataSourceView)generator.GenerateUnits(dataSourceView, units);
				state.DataSourceView = dataSourceView;
			}

			// The procedure is looked up again because the local view now refers to the
			// generator's result, in which the earlier lookup had found nothing.
			procedure = (StoredProcedureTable)dataSourceView.Tables.Find(procedureName, schemaName);
			procedure.FriendlyName = name;
			// The model receives the new view only after the friendly name has been set on its
			// procedure.
			model.DataSourceView = dataSourceView;
				
			return ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(dataSourceView).CreateBinding(procedure).Name;
		}

		/// <summary>
		/// Reduces parameters to name, CLR type and native type, so stored parameters and live
		/// schema parameters, which come from different classes, can be compared.
		/// </summary>
		private class ParameterComparer : IEqualityComparer<ParameterComparer.Parameter>
		{
			internal class Parameter
			{
				public string Name { get; set; }

				public Type DataType { get; set; }

				public string NativeType { get; set; }
			}

			/// <summary>
			/// Counts must match first; then the intersection under this comparer must be as large
			/// as the first collection. Example: {a:int, b:nvarchar} against {a:int, b:varchar}
			/// gives an intersection of 1, not 2, so the result is false.
			/// </summary>
			internal static bool AreSame(ICollection<Parameter> collection1, ICollection<Parameter> collection2)
			{
				if (collection1.Count != collection2.Count)
				{
					return false;
				}
				return collection1.Intersect(collection2, new ParameterComparer()).Count() == collection1.Count;
			}

			public bool Equals(Parameter x, Parameter y)
			{
				if (x == y)
				{
					return true;
				}
				if (x == null || y == null)
				{
					return false;
				}
				return x.Name == y.Name && x.DataType == y.DataType && x.NativeType == y.NativeType;
			}

			/// <summary>
			/// Only Name feeds the hash, which stays consistent with Equals because equal
			/// parameters share a name; a null parameter or a null name hashes to 0.
			/// </summary>
			public int GetHashCode(Parameter parameter)
			{
				if (parameter == null)
				{
					return 0;
				}
				if (parameter.Name == null)
				{
					return 0;
				}
				return parameter.Name.GetHashCode();
			}
		}
		
		/// <summary>
		/// Runs the procedure named by the binding with the given parameters through
		/// ProcedureDescription.GetData, using the model's command timeout; behavior, for example
		/// SchemaOnly, controls what the reader returns.
		/// </summary>
		public static IDataReader GetData(SemanticModel model, string binding, IEnumerable<ProcedureParameterDescription> parameters, GetDataBehavior behavior)
		{
			if (model == null)
			{
				throw new ArgumentNullException("model");
			}
			if (string.IsNullOrEmpty(binding))
			{
				throw new ArgumentException("The procedure binding cannot be null or empty.");
			}

			RelationalDataSourceView dataSourceView = (RelationalDataSourceView)model.DataSourceView;
			DataSource dataSource = dataSourceView.DataSources[0];

			DbTableName temporaryName = DbTableName.ParseFromBinding(binding);
			ProcedureDescription description1 = new ProcedureDescription(dataSource.Name, temporaryName.TableName, temporaryName.SchemaName, parameters);
			using (ConnectionStringFacility.ProcessConnectionStringTokens(model.DataSourceView))
			{
				return description1.GetData(dataSourceView, behavior, model.GetCommandTimeout());
			}
		}

		/// <summary>
		/// If the procedure already has a column matching the binding, that column's element name
		/// is returned and the model is left untouched. Otherwise a column unit is generated. The
		/// new view is stored in the model, and the column's element name returned, only when both
		/// the procedure and the column are found in the regenerated view; otherwise null is
		/// returned and the model keeps its old view.
		/// </summary>
		public static string InsertColumn(SemanticModel model, StoredProcedureTable procedure, IEnumerable<ProcedureParameterDescription> parameters, string binding)
		{
			if (model == null)
			{
				throw new ArgumentNullException("model");
			}

			if (procedure == null)
			{
				throw new ArgumentNullException("procedure");
			}

			Column selected = procedure.Columns.Find(binding);
			if (selected != null)
			{
				return selected.ElementName;
			}

			RelationalDataSourceView dataSourceView = (RelationalDataSourceView)model.DataSourceView;
			DataSource dataSource = dataSourceView.DataSources.First();

			using (ConnectionStringFacility.IDataSourceViewState state = ConnectionStringFacility.ProcessConnectionStringTokens(dataSourceView))
			{
				ProcedureColumnDescription description1 = new ProcedureColumnDescription(dataSource.Name, procedure, binding, parameters);
				ProcedureColumnDescription[] units = new ProcedureColumnDescription[] {description1};

				IDataSourceViewGenerator generator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), units);
				dataSourceView = (RelationalDataSourceView)generator.GenerateUnits(dataSourceView, units);
				state.DataSourceView = dataSourceView;
			}


			// The procedure is found again by database name and schema because the passed
			// reference belongs to the old view.
			procedure = dataSourceView.Tables.Find(procedure.DbTableName, procedure.DbSchemaName) as StoredProcedureTable;
			if (procedure != null)
			{
				if ((selected = procedure.Columns.Find(binding)) != null)
				{
					model.DataSourceView = dataSourceView;
					return selected.ElementName;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns true when the procedure was removed because the database no longer has it, or
		/// when it was rebuilt and is found again. Returns false when parameters and result columns
		/// are unchanged, in which case the model is not touched.
		/// </summary>
		public static bool UpdateProcedure(SemanticModel model, StoredProcedureTable procedure, IEnumerable<ProcedureParameterDescription> parameters)
		{
			if (model == null)
			{
				throw new ArgumentNullException("model");
			}

			if (procedure == null)
			{
				throw new ArgumentNullException("procedure");
			}

			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}

			RelationalDataSourceView dataSourceView = (RelationalDataSourceView)model.DataSourceView;
			DataSource dataSource = dataSourceView.DataSources.First();

			String schemaName = procedure.DbSchemaName, viewName = procedure.DbTableName;

			// Captures every relation that touches the procedure in either direction, together
			// with its name, description and columns, so it can be rebuilt against the regenerated
			// table.
			var relations = from x in dataSourceView.Relations
				where x.DestinationTable == procedure || x.SourceTable == procedure
				select new {Object = x, x.Name, x.Description, x.SourceColumns, x.DestinationColumns};
					
			// Materialized because Relations is modified afterwards; a deferred query would be
			// evaluated again against the changed collection.
			var relationUnits = relations.ToArray();
			var current = GetSchema(dataSourceView, new SchemaFilter(schemaName, viewName)).FirstOrDefault();

			// When the procedure is gone from the database, its relations and table are removed
			// from the view object the model already holds, so no reassignment is needed.
			if (current == null)
			{
				relationUnits.ForEach(x => dataSourceView.Relations.Remove(x.Object));
				dataSourceView.Tables.Remove(procedure);
				return true;
			}

			// Stored parameters use NativeType while live schema parameters use NativeDataType;
			// both are mapped into the comparer's shape.
			var parametersA = procedure.Parameters.Select(x => new ParameterComparer.Parameter {Name = x.Name, DataType = x.DataType, NativeType = x.NativeType}).ToList();
			var parametersB = current.Parameters.Select(x => new ParameterComparer.Parameter {Name = x.Name, DataType = x.DataType, NativeType = x.NativeDataType}).ToList();

			// Only when parameters match are result columns compared, by running the procedure
			// schema-only with the caller's parameters. Identical columns end the method with
			// false; differing parameters skip this check and go straight to the rebuild.
			if (ParameterComparer.AreSame(parametersA, parametersB))
			{
				IEnumerable<TablesDataSource.ColumnComparer.Column> oldColumns = procedure.Columns.Select(x => new TablesDataSource.ColumnComparer.Column {Name = x.DbColumnName, DataType = x.Type});
				IEnumerable<TablesDataSource.ColumnComparer.Column> newColumns = GetData(model, CreateProcedureBinding(dataSourceView, schemaName, viewName), parameters, GetDataBehavior.SchemaOnly).GetSchema().OfType<SchemaColumn>().Select(x => new TablesDataSource.ColumnComparer.Column {Name = x.Name, DataType = x.DataType});
				if (TablesDataSource.ColumnComparer.AreSame(oldColumns.ToList(), newColumns.ToList()))
				{
					return false;
				}
			}

			// Old relations and the table are removed first, so the generator adds a fresh
			// procedure table instead of meeting the old one.
			foreach (var relationUnit in relationUnits)
			{
				dataSourceView.Relations.Remove(relationUnit.Object);
			}

			dataSourceView.Tables.Remove(procedure);
			using (ConnectionStringFacility.IDataSourceViewState state = ConnectionStringFacility.ProcessConnectionStringTokens(dataSourceView))
			{
				ProcedureDescription[] description1 = new ProcedureDescription[] {new ProcedureDescription(dataSource.Name, viewName, schemaName, parameters)};
				IDataSourceViewGenerator generator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), description1);
				dataSourceView = (RelationalDataSourceView)generator.GenerateUnits(dataSourceView, description1);
				// Saved relations are rebuilt against the regenerated view; any relation whose
				// columns no longer resolve yields null and is dropped.
				if (relationUnits.Length != 0)
				{
					var validGenerationUnits = from relation in relationUnits
						select BuildRelationDescription(dataSource.Name, dataSourceView, relation.Name, relation.Description, relation.SourceColumns, relation.DestinationColumns);
					var descriptions = validGenerationUnits.Where(relationUnit => relationUnit != null).ToArray();
					if (descriptions.Length != 0)
					{
						generator = ServiceFactory.Get<IGeneratorFactory>().CreateDataSourceViewGenerator(dataSource, model.GetCommandTimeout(), descriptions);
						dataSourceView = (RelationalDataSourceView)generator.GenerateUnits(dataSourceView, descriptions);
					}
				}
				state.DataSourceView = dataSourceView;
			}

			model.DataSourceView = dataSourceView;

			// True when the regenerated procedure is present in the new view.
			return (StoredProcedureTable)dataSourceView.Tables.Find(viewName, schemaName) != null;
		}

			
		/// <summary>
		/// Both column lists are resolved in the new view; if either fails to resolve, the relation
		/// is skipped by returning null.
		/// </summary>
		private static LogicalRelationDescription BuildRelationDescription(string dataSourceName, RelationalDataSourceView dataSourceView, string name, string description, IEnumerable<Column> sourceColumns, IEnumerable<Column> targetColumns)
		{
			var realSourceColumns = ResolveColumns(dataSourceView, sourceColumns);
			var realTargetColumns = ResolveColumns(dataSourceView, targetColumns);
			if (realSourceColumns == null || realTargetColumns == null)
			{
				return null;
			}
			return new LogicalRelationDescription(dataSourceName, "Sidewinder", realSourceColumns, realTargetColumns, name, description);
		}
			
		/// <summary>
		/// Maps each old column to the column with the same database table, schema and column name
		/// in the given view. A single miss returns null rather than a partial list; empty input
		/// gives an empty collection.
		/// </summary>
		private static Collection<Column> ResolveColumns(RelationalDataSourceView dataSourceView, IEnumerable<Column> oldColumns)
		{
			Collection<Column> result = new Collection<Column>();
			foreach (var column in oldColumns)
			{
				Table table = dataSourceView.Tables.Find(column.Table.DbTableName, column.Table.DbSchemaName);
				if (table == null)
				{
					return null;
				}
				Column resolvedColumn = table.Columns.Find(column.DbColumnName);
				if (resolvedColumn == null)
				{
					return null;
				}
				result.Add(resolvedColumn);
			}
			return result;
		}
			
		/// <summary>
		/// The binding is built from schema and name, and FriendlyName is the raw procedure name.
		/// When parameters exist, Description joins their names with ", ", wrapping unsupported
		/// ones in a resource template. IsRestricted is true when any parameter is unsupported;
		/// with no parameters it is false and no Description is assigned.
		/// </summary>
		private static ProcedureContract Convert(DataSourceView dataSourceView, Procedure procedure)
		{
			if (procedure == null)
			{
				throw new ArgumentNullException("procedure");
			}
			ProcedureContract selected = new ProcedureContract {Binding = CreateProcedureBinding(dataSourceView, procedure.Schema, procedure.Name), FriendlyName = procedure.Name, Type = TableType.Procedure};
			if (procedure.Parameters != null && procedure.Parameters.Any())
			{
				foreach (ParameterContract parameter in from x in procedure.Parameters
					select Convert(x))
				{
					selected.Parameters.Add(parameter);
				}
				selected.Description = string.Format(SR.ProcedureDataSource_ProcedureParametersTemplate, string.Join(", ", (from x in selected.Parameters
					select (x.IsSupported ? x.Name : string.Format(SR.ProcedureDataSource_NotSupportedProcedureParameterTemplate, x.Name))).ToArray()));
			}
			selected.IsRestricted = selected.Parameters.Any(p => !p.IsSupported);
			return selected;
		}
			
		private static ParameterContract Convert(Parameter parameter)
		{
			return new ParameterContract {Name = parameter.Name, DataType = parameter.DataType, HasDefault = parameter.HasDefault, IsSupported = IsSupportedParameter(parameter)};
		}

		/// <summary>
		/// The binding name comes from the binding factory's table binding for the name and schema.
		/// </summary>
		private static string CreateProcedureBinding(DataSourceView dsv, string schema, string name)
		{
			return ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(dsv).CreateTableBinding(name, schema).Name;
		}
		
		/// <summary>
		/// Keeps only Procedure instances from the procedure-type schema query; callers pass either
		/// a null filter or a schema and name filter.
		/// </summary>
		private static System.Collections.Generic.IEnumerable<Procedure> GetSchema(DataSourceView dataSourceView, SchemaFilter filter)
		{
			return DataSourceViewExtensions.GetSchema(dataSourceView, SchemaType.Procedure, filter).OfType<Procedure>();
		}
	}
}
