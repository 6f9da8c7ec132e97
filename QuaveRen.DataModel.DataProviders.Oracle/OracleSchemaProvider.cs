/*
 * Reads table, view, column, index and foreign-key schema from an Oracle connection and turns the
 * rows into the semantic model's SchemaItem objects. GetSchemaImpl dispatches on SchemaType:
 * tables and views come from a dictionary query joined with all_objects, columns from a one-row
 * SELECT read through the data reader's schema, and indexes and foreign keys from named
 * DbConnection.GetSchema collections matched up in memory. The nested static classes hold the
 * collection and column names that these queries and lookups rely on. Procedure parameters are
 * mapped to CLR types through a case-insensitive table of Oracle type names.
 */
namespace QuaveRen.DataModel.DataProviders.Oracle {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Data.Common;
	using System.Globalization;
	using System.Linq;
	using QuaveRen.DataModel.SemanticModeling.Data;
	using QuaveRen.DataModel.SemanticModeling.Data.Definition;
	using QuaveRen.DataModel.SemanticModeling.Diagnostics;
	using QuaveRen.DataModel.SemanticModeling.RelationalModel;
	using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
	using SchemaType = QuaveRen.DataModel.SemanticModeling.Data.SchemaType;
	using DbConnection = System.Data.Common.DbConnection;
	using DbCommand = System.Data.Common.DbCommand;
	using CommandType = System.Data.CommandType;
	using CommandBehavior = System.Data.CommandBehavior;

	/// <summary>
	/// Provides schema information for data sources that implement an Oracle driver.
	/// </summary>
	/// <remarks>
	/// This is the primary class to use to get schema information about a data source that implements the Oracle driver.
	/// You can use this class's GetSchema method to retrieve a list of data source objects for tables, views, indices,
	/// and keys.
	/// Use this class to determine and retrieve which tables and views exist in the data source.
	/// The information returned back depends on the value passed to SchemaType.
	/// </remarks>
	public sealed class OracleSchemaProvider : SchemaProvider {
		/// <summary>
		/// Each branch copies its results into a read-only list, so every query runs before this
		/// method returns and not when the caller enumerates.
		/// </summary>
		protected override IEnumerable<SchemaItem> GetSchemaImpl(DbConnection connection, SchemaType schemaType, ISchemaFilter filter) {

			// A filter of any other ISchemaFilter type becomes null here, which the helpers treat
			// as no restriction at all.
			var relationalFilter = filter as SchemaFilter;

			switch (schemaType) {
				case SchemaType.Tables:
				case SchemaType.Views:
					// Views (tables and views with columns) reads the columns; Tables lists names only.
					return GetTableSchema(connection, relationalFilter, schemaType == SchemaType.Views).ToList().AsReadOnly();

				case SchemaType.Indices:
					return GetIndexSchema(connection, relationalFilter).ToList().AsReadOnly();

				case SchemaType.ForeignKeys:
					return GetForeignKeySchema(connection, relationalFilter).ToList().AsReadOnly();

				// Procedures always yield an empty array from this method.
				case SchemaType.Procedures:
					return new SchemaItem[0];

				// Any value outside the handled cases throws instead of returning an empty result.
				default:
					throw new InvalidEnumArgumentException("schemaType", (int)schemaType, typeof(SchemaType));
			}

		}

		/// <summary>
		/// Lists the TABLE and VIEW objects returned by TableInfo.Query, keeps those that match the
		/// filter, and builds a Table or View for each, with its columns read only when withColumns
		/// is true.
		/// </summary>
		private IEnumerable<SchemaItem> GetTableSchema(DbConnection connection, SchemaFilter filter, bool withColumns) {

			// A null restriction matches every owner or name; a set one must match exactly and
			// case-sensitively.
			var tableSchemaRestriction = filter?.SchemaName;
			var tableNameRestriction = filter?.SchemaItemName;

			using (DbCommand command = connection.CreateCommand()) {

				// The query has no parameters, so filtering is done in memory on the rows it
				// returns.
				command.CommandText = TableInfo.Query;

				using (DbDataReader reader = command.ExecuteReader()) {

					var query = reader
						.ReadAll()
						.Select(record => new {
							record,
							type = record.GetString(TableInfo.Type),
						})
						.Select(x => new {
							x.record,
							x.type,
							schema = x.record.GetString(TableInfo.Owner),
						})
						.Select(x => new {
							x.record,
							x.type,
							x.schema,
							name = x.record.GetString(TableInfo.Name),
						})
						.Where(x => {
							// Rows are kept only when their type is TABLE or VIEW and both
							// restrictions pass.
							return (x.type == TableType.Table || x.type == TableType.View) &&
								   (x.schema == tableSchemaRestriction || tableSchemaRestriction == null) &&
								   (x.name == tableNameRestriction || tableNameRestriction == null);
						})
						.Select(x => new {
							x.type,
							schema = reader.GetString(TableInfo.Owner),
							name = reader.GetString(TableInfo.Name)
						});

					// The rows are copied here because the Select below is lazy and would
					// otherwise read from a reader that the using blocks have already disposed.
					var tables = query.ToList();

					// Each table or view gets its own column query; when withColumns is false an
					// empty Column array is used instead.
					return tables
						.Select(row => new { row, columns = withColumns ? GetColumnSchema(connection, row.schema, row.name, row.type == TableType.Table) : new Column[0] })
						.Select(
							x => x.row.type == TableType.Table ?
							(SchemaItem)new Table(x.row.schema, x.row.name, x.columns) :
							new View(x.row.schema, x.row.name, x.columns));
				}
			}
		}

		/// <summary>
		/// Finds the columns by opening a reader on the object and passing it to the base
		/// GetSchema, keeping only the Column items.
		/// </summary>
		private IEnumerable<Column> GetColumnSchema(DbConnection connection, string tableSchema, string tableName, bool isTable) {

			try {

				using (var command = connection.CreateCommand()) {

					// Both names are quoted, with embedded quotes doubled, and ROWNUM<=1 limits
					// the query to at most one row.
					command.CommandText = string.Format("SELECT * FROM \"{0}\".\"{1}\" WHERE ROWNUM<=1", EscapeIdentifier(tableSchema), EscapeIdentifier(tableName));
					command.CommandType = CommandType.Text;

					// Tables are read with KeyInfo so that key information comes with the column
					// metadata; views use SchemaOnly.
					using (var reader = command.ExecuteReader(isTable ? CommandBehavior.KeyInfo : CommandBehavior.SchemaOnly)) {
						return GetSchema(reader).OfType<Column>();
					}
				}

			} catch (Exception ex) {
				// Any failure is traced and gives an empty column list, so a single unreadable
				// object does not stop the listing of the rest.
				DiagContext.DataSourceView.TraceError("Unable to get columns for table '[{0}].[{1}]'. {2}", tableSchema, tableName, ex);
				return new Column[0];
			}
		}

		/// <summary>
		/// Doubles each double quote so the name can sit inside a quoted identifier, for example
		/// a"b becomes a""b; null stays null.
		/// </summary>
		private static string EscapeIdentifier(string identifier) {
			return identifier == null ? null : identifier.Replace("\"", "\"\"");
		}

		/// <summary>
		/// Builds Index items from the IndexColumns rows, marking each index primary or unique by
		/// comparing it with the PrimaryKeys and UniqueKeys collections.
		/// </summary>
		static IEnumerable<SchemaItem> GetIndexSchema(DbConnection connection, SchemaFilter filter) {

			var restrictions = new string[3];
			// The filter goes into the first two slots for the key collections, but into slots 2
			// and 3 of the four-slot array used for IndexColumns.
			var primaryRestrictions = new string[4];

			if (filter != null) {
				restrictions[0] = filter.SchemaName;
				restrictions[1] = filter.SchemaItemName;
				primaryRestrictions[2] = filter.SchemaName;
				primaryRestrictions[3] = filter.SchemaItemName;
			}

			var uniqueKeys = connection.GetSchema(UniqueKey.CollectionName, restrictions).Rows;
			var primaryKeys = connection.GetSchema(PrimaryKey.CollectionName, restrictions).Rows;
			var indexColumns = connection.GetSchema(IndexColumn.CollectionName, primaryRestrictions).Rows;

			// Indexes are compared by an owner:name key, such as HR:EMP_PK, so that indexes with
			// the same name in different schemas stay apart.
			var unique = uniqueKeys.Cast<DataRow>().Select(row => string.Format("{0}:{1}", row[UniqueKey.Owner], row[UniqueKey.IndexName])).ToList();
			var primary = primaryKeys.Cast<DataRow>().Select(row => string.Format("{0}:{1}", row[PrimaryKey.Owner], row[PrimaryKey.IndexName])).ToList();

			var query = indexColumns
				.Cast<DataRow>()
				.Select(row => new { row, name = (string)row[IndexColumn.Name] })
				.Select(x => new { x, fullName = string.Format("{0}:{1}", x.row[IndexColumn.Owner], x.name) })
				.Select(x => new { x, isPrimary = primary.Contains(x.fullName) })
				.Select(x => new { x, isUnique = unique.Contains(x.x.fullName) || primary.Contains(x.x.fullName) })
				.Select(x => new { x, columnName = (string)x.x.x.x.row[IndexColumn.ColumnName] })
				.Select(x => new { name = x.x.x.x.x.name, x.x.x.x.fullName, x.x.x.isPrimary, x.x.isUnique, x.columnName })
				.ToList();


			// Rows are grouped by owner and index name, and the flags come from the group's first row;
			// column order follows the order of the IndexColumns rows.
			return
				query.GroupBy(x => x.fullName)
				.Select(x => new Index("", x.First().name, x.First().isPrimary, x.First().isUnique, x.Select(y => new IndexedColumn(y.columnName))));
		}

		/// <summary>
		/// Joins ForeignKeys rows to their ForeignKeyColumns rows and then looks up, for each
		/// column, the matching column of the referenced key.
		/// </summary>
		static IEnumerable<SchemaItem> GetForeignKeySchema(DbConnection connection, SchemaFilter filter) {

			var restrictions = new string[3];

			if (filter != null) {
				restrictions[0] = filter.SchemaName;
				restrictions[1] = filter.SchemaItemName;
			}

			var foreignKeys = connection.GetSchema(ForeignKeyInfo.CollectionName, restrictions).Rows;
			var foreignKeyColumns = connection.GetSchema(ForeignKeyColumn.CollectionName, restrictions).Rows;

			// Every constraint row is paired with every column row, and only pairs with the same
			// owner, constraint name and table name are kept. For each kept pair another
			// ForeignKeyColumns query fetches the referenced table's key columns and picks the one
			// at the same POSITION, which is null if none matches. Source is built from the
			// FOREIGN_KEY_* values and Target from the PRIMARY_KEY_* values.
			var keys =
				foreignKeys
				.Cast<DataRow>()
				.SelectMany(row => foreignKeyColumns.Cast<DataRow>(), (row, columnRow) => new { row, columnRow })
				.Where(x => x.row[ForeignKeyInfo.Owner].Equals(x.columnRow[ForeignKeyColumn.Owner]) &&
							x.row[ForeignKeyInfo.Name].Equals(x.columnRow[ForeignKeyColumn.Name]) &&
							x.row[ForeignKeyInfo.TableName].Equals(x.columnRow[ForeignKeyColumn.TableName]))
				.Select(x => new { x, Name = (string)x.row[ForeignKeyInfo.Name] })
				.Select(x => new { x, referencedName = (string)x.x.row[ForeignKeyInfo.PrimaryKeyName] })
				.Select(x => new { x, targetTableSchema = (string)x.x.x.row[ForeignKeyInfo.Owner] })
				.Select(x => new { x, targetTableName = (string)x.x.x.x.row[ForeignKeyInfo.TableName] })
				.Select(x => new { x, targetColumn = (string)x.x.x.x.x.columnRow[ForeignKeyColumn.ColumnName] })
				.Select(x => new { x, sourceTableSchema = (string)x.x.x.x.x.x.row[ForeignKeyInfo.PrimaryKeyOwner] })
				.Select(x => new { x, sourceTableName = (string)x.x.x.x.x.x.x.row[ForeignKeyInfo.PrimaryKeyTableName] })
				// The referenced column is the column of the referenced key constraint at the same
				// position as the foreign key column.
				.Select(x => new { x, sourceColumn = connection.GetSchema(ForeignKeyColumn.CollectionName, new[] { x.x.sourceTableSchema, x.sourceTableName, null }).Rows
					.Cast<DataRow>()
					.Where(keyColumnRow => keyColumnRow[ForeignKeyColumn.Name].Equals(x.x.x.x.x.x.referencedName) &&
										   keyColumnRow[ForeignKeyColumn.Position].Equals(x.x.x.x.x.x.x.x.columnRow[ForeignKeyColumn.Position]))
					.Select(keyColumnRow => (string)keyColumnRow[ForeignKeyColumn.ColumnName])
					.FirstOrDefault() })
				.Select(x => new {
					Name = x.x.x.x.x.x.x.x.Name,
					ReferencedName = x.x.x.x.x.x.x.referencedName,
					Source = new ColumnReference(x.x.x.x.x.x.targetTableSchema, x.x.x.x.x.targetTableName, x.x.x.x.targetColumn),
					Target = new ColumnReference(x.x.x.sourceTableSchema, x.x.sourceTableName, x.sourceColumn)
				})
				.ToList();

			// Rows are grouped by constraint name alone; ReferencedName comes from the group's
			// first row, and the relations follow the order of the rows.
			return keys.GroupBy(x => x.Name).Select(x => new ForeignKey("", x.Key, x.First().ReferencedName, x.Select(y => new ConstraintRelation(y.Source, y.Target))));
		}

		/// <summary>
		/// Column names of the ForeignKeyColumns collection, used both for the foreign key's own
		/// columns and for the referenced key's columns.
		/// </summary>
		private static class ForeignKeyColumn {
			public const string CollectionName = "ForeignKeyColumns";
			public const string Owner = "OWNER";
			public const string Name = "CONSTRAINT_NAME";
			public const string TableName = "TABLE_NAME";
			public const string ColumnName = "COLUMN_NAME";
			public const string Position = "POSITION";
		}

		/// <summary>
		/// Column names of the ForeignKeys collection, which holds both the constrained side and
		/// the referenced side of each constraint.
		/// </summary>
		private static class ForeignKeyInfo {
			public const string CollectionName = "ForeignKeys";
			public const string PrimaryKeyOwner = "PRIMARY_KEY_OWNER";
			public const string PrimaryKeyName = "PRIMARY_KEY_CONSTRAINT_NAME";
			public const string PrimaryKeyTableName = "PRIMARY_KEY_TABLE_NAME";
			public const string Owner = "FOREIGN_KEY_OWNER";
			public const string Name = "FOREIGN_KEY_CONSTRAINT_NAME";
			public const string TableName = "FOREIGN_KEY_TABLE_NAME";
		}

		/// <summary>
		/// Column names of the IndexColumns collection, with one row for each column of an index.
		/// </summary>
		private static class IndexColumn {
			public const string CollectionName = "IndexColumns";
			public const string Owner = "INDEX_OWNER";
			public const string Name = "INDEX_NAME";
			public const string ColumnName = "COLUMN_NAME";
		}

		/// <summary>
		/// Column names read from the PrimaryKeys collection to build the owner:name keys.
		/// </summary>
		private static class PrimaryKey {
			public const string CollectionName = "PrimaryKeys";
			public const string Owner = "OWNER";
			public const string IndexName = "INDEX_NAME";
		}

		/// <summary>
		/// Column names read from the UniqueKeys collection to build the owner:name keys.
		/// </summary>
		private static class UniqueKey {
			public const string CollectionName = "UniqueKeys";
			public const string Owner = "OWNER";
			public const string IndexName = "INDEX_NAME";
		}

		/// <summary>
		/// Keys ignore case, so both NUMBER and number map to decimal; names that are not listed
		/// fall back to object in MapDataType.
		/// </summary>
		readonly static Dictionary<string, Type> DataTypeMap = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase) {
			{ "bfile", typeof(byte[]) },
			{ "blob", typeof(byte[]) },
			{ "char", typeof(string) },
			{ "clob", typeof(string) },
			{ "date", typeof(DateTime) },
			{ "float", typeof(decimal) },
			{ "integer", typeof(decimal) },
			{ "interval year to month", typeof(int) },
			{ "interval day to second", typeof(TimeSpan) },
			{ "long", typeof(string) },
			{ "long raw", typeof(byte[]) },
			{ "nchar", typeof(string) },
			{ "nclob", typeof(string) },
			{ "number", typeof(decimal) },
			{ "nvarchar2", typeof(string) },
			{ "raw", typeof(byte[]) },
			{ "rowid", typeof(string) },
			{ "timestamp", typeof(DateTime) },
			{ "timestamp with local time zone", typeof(DateTime) },
			{ "timestamp with time zone", typeof(DateTime) },
			{ "unsigned integer", typeof(decimal) },
			{ "varchar2", typeof(string) }
		};

		/// <summary>
		/// Lists procedures from the Procedures collection and runs one ProcedureParameters query
		/// per procedure. Return-value parameters are kept out of the inputs, and the first of
		/// them, or null, becomes the result.
		/// </summary>
		private static IEnumerable<SchemaItem> GetProcedures(DbConnection connection, SchemaFilter filter) {

			// Unset slots stay null, which leaves that part of the query unrestricted.
			var restrictions = new string[2];

			if (filter != null) {
				restrictions[0] = filter.SchemaName;
				restrictions[1] = filter.SchemaItemName;
			}

			var procedures = connection.GetSchema(ProcedureColumn.CollectionName, restrictions);

			return procedures
				.Rows
				.Cast<DataRow>()
				.Select(row => new { row, schemaName = ToString(row[ProcedureColumn.Owner]) })
				.Select(x => new { x, name = ToString(x.row[ProcedureColumn.Name]) })
				.Select(x => new { Schema = x.x.schemaName, Name = x.name })
				.Select(row => new { row, parameters = GetParameters(connection, row.Schema, row.Name) })
				.Select(x => new
				{
					x,
					inputs = x.parameters.Where(y => y.Mode != ParameterMode.ReturnValue).ToList().AsReadOnly(),
				})
				.Select(x => new
				{
					x,
					result = x.x.parameters.FirstOrDefault(y => y.Mode == ParameterMode.ReturnValue)
				})
				.Select(x => new Procedure(x.x.x.row.Schema, x.x.x.row.Name, x.x.inputs, x.result));
		}

		/// <summary>
		/// Column names of the ProcedureParameters collection read by GetParameters.
		/// </summary>
		static class ParameterColumn {
			public const string CollectionName = "ProcedureParameters";
			public const string Name = "ARGUMENT_NAME";
			public const string Position = "POSITION";
			public const string DataType = "DATA_TYPE";
			public const string DefaultValue = "DEFAULT_VALUE";
			public const string Mode = "IN_OUT";
		}

		static class TableInfo {
			/// <summary>
			/// user_objects is joined with all_objects on object_id so that each row carries an
			/// OWNER value. The WHERE clause drops subobjects as well as temporary, generated and
			/// secondary objects.
			/// </summary>
			public const string Query = "SELECT all_objects.owner, user_objects.* FROM user_objects join all_objects ON user_objects.object_id = all_objects.object_id " +
				"WHERE user_objects.subobject_name is NULL " +
				"      AND user_objects.temporary = 'N'" +
				"      AND user_objects.generated = 'N'" +
				"      AND user_objects.secondary = 'N'" +
				"      AND (user_objects.OBJECT_TYPE = 'TABLE' OR user_objects.OBJECT_TYPE = 'VIEW')";
			public const string Owner = "OWNER";
			public const string Name = "OBJECT_NAME";
			public const string Type = "OBJECT_TYPE";
		}

		/// <summary>
		/// OBJECT_TYPE values that GetTableSchema accepts and uses to choose between Table and
		/// View.
		/// </summary>
		static class TableType {
			public const string Table = "TABLE";
			public const string View = "VIEW";
		}

		/// <summary>
		/// Column names of the Procedures collection read by GetProcedures.
		/// </summary>
		static class ProcedureColumn {
			public const string CollectionName = "Procedures";
			public const string Owner = "OWNER";
			public const string Name = "OBJECT_NAME";
		}

		/// <summary>
		/// Turns each ProcedureParameters row into a Parameter and returns the parameters in
		/// POSITION order.
		/// </summary>
		static IEnumerable<Parameter> GetParameters(DbConnection connection, string procedureSchema, string procedureName) {

			var restrictions = new string[] { procedureSchema, procedureName };
			var parameterTable = connection.GetSchema(ParameterColumn.CollectionName, restrictions);
			// A missing POSITION becomes -1, which marks that row as the return value whatever
			// IN_OUT says. Only return values are passed as not nullable, and a non-empty
			// DEFAULT_VALUE is passed as true.
			var query = parameterTable
				.Rows
				.Cast<DataRow>()
				.Select(row => new { row, name = ToString(row[ParameterColumn.Name]) })
				.Select(x => new { x, position = ToInt32(x.row[ParameterColumn.Position], -1) })
				.Select(x => new { x, dataType = ToString(x.x.row[ParameterColumn.DataType]) })
				.Select(x => new { x, defaultValue = ToString(x.x.x.row[ParameterColumn.DefaultValue]) })
				.Select(x => new { x, mode = x.x.x.position < 0 ? ParameterMode.ReturnValue : ToParameterMode(ToString(x.x.x.x.row[ParameterColumn.Mode])) })
				.Select(x => new { x, isNullable = x.mode != ParameterMode.ReturnValue })
				.Select(x => new
				{
					x,
					parameter = new Parameter(x.x.x.x.x.x.name, MapDataType(x.x.x.x.dataType), x.x.x.x.dataType, x.x.mode, !string.IsNullOrEmpty(x.x.x.defaultValue), x.isNullable)
				})
				.Select(x => new { x.parameter, position = x.x.x.x.x.x.position });

			// Sorting by position puts any -1 return value first, followed by the arguments in
			// declared order.
			return query.OrderBy(pair => pair.position).Select(pair => pair.parameter);
		}

		/// <summary>
		/// Gives object for a null, empty or unlisted type name, so an unknown type never throws.
		/// </summary>
		static Type MapDataType(string dataType) {

			if (string.IsNullOrEmpty(dataType)) {
				return typeof(object);
			}

			Type value;
			if (DataTypeMap.TryGetValue(dataType, out value)) {
				return value;
			}
			return typeof(object);
		}

		/// <summary>
		/// The match ignores case: OUT and IN/OUT are recognised, and any other value, including
		/// null, counts as In.
		/// </summary>
		static ParameterMode ToParameterMode(string value) {
			if (string.Compare(value, "OUT", StringComparison.OrdinalIgnoreCase) == 0) {
				return ParameterMode.Out;
			}
			if (string.Compare(value, "IN/OUT", StringComparison.OrdinalIgnoreCase) == 0) {
				return ParameterMode.InOut;
			}
			return ParameterMode.In;
		}

		/// <summary>
		/// DBNull and null both become null; other values are formatted with the invariant culture
		/// so the output does not depend on the current locale.
		/// </summary>
		private static string ToString(object value) {
			if (value == null || value is DBNull) {
				return null;
			}
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// DBNull and null give defaultValue; a value that cannot be converted still throws from
		/// Convert.ToInt32.
		/// </summary>
		private static int ToInt32(object value, int defaultValue) {
			if (value == null || value is DBNull) {
				return defaultValue;
			}
			return Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}
	}
}
