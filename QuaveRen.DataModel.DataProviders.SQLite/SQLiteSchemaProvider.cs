namespace QuaveRen.DataModel.DataProviders.SQLite
{
	using System;
	using System.ComponentModel;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Globalization;
	using System.Linq;
	using QuaveRen.DataModel.SemanticModeling.Data;
	using QuaveRen.DataModel.SemanticModeling.Data.Definition;
	using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
	using RelationalModel = QuaveRen.DataModel.SemanticModeling.RelationalModel;
	using SchemaType = QuaveRen.DataModel.SemanticModeling.Data.SchemaType;
	using IDbConnection = System.Data.IDbConnection;
	using CommandType = System.Data.CommandType;
	using CommandBehavior = System.Data.CommandBehavior;

	/// <summary>
	/// Acquires schema information from a <i>SQLite database</i>.
	/// </summary>
	public sealed class SQLiteSchemaProvider : RelationalModel.SchemaProvider
	{
		#region SQLite extentions

		/// <summary>
		/// Column names of the System.Data.SQLite "Tables" schema collection.
		/// </summary>
		private static class TableInfo
		{
			public const string CollectionName = "Tables"; // Added on System.Data.SQLite
			public const string ViewsCollectionName = "Views"; // Added on System.Data.SQLite; same schema and name columns, no type

			public const string Schema     = "TABLE_SCHEMA"; // Listed in MSDN database catalog.
			public const string Name       = "TABLE_NAME"; // Listed in MSDN database catalog.
			public const string Type       = "TABLE_TYPE"; // Listed in MSDN database catalog.
		}

		/// <summary>
		/// Column names of the System.Data.SQLite "Indexes" schema collection.
		/// </summary>
		private static class IndexInfo
		{
			public const string CollectionName = "Indexes"; // Added on System.Data.SQLite

			public const string TableName      = "TABLE_NAME"; // Listed in MSDN database catalog.
			public const string Catalog        = "INDEX_CATALOG"; // Listed in MSDN database catalog.
			public const string Schema         = "INDEX_SCHEMA"; // Listed in MSDN database catalog.
			public const string Name           = "INDEX_NAME"; // Listed in MSDN database catalog.
			public const string IsPrimaryKey   = "PRIMARY_KEY"; // Listed in MSDN database catalog.
			public const string IsUnique       = "UNIQUE"; // Listed in MSDN database catalog.
		}

		/// <summary>
		/// Column names of the "IndexColumns" collection. There is one row per indexed column.
		/// </summary>
		private static class IndexColumnInfo
		{
			public const string CollectionName = "IndexColumns"; // Added on System.Data.SQLite

			public const string Catalog        = "CONSTRAINT_CATALOG"; // Listed in MSDN database catalog.
			public const string Schema         = "CONSTRAINT_SCHEMA"; // Listed in MSDN database catalog.
			public const string Name           = "CONSTRAINT_NAME"; // Listed in MSDN database catalog.
			public const string TableName      = "TABLE_NAME"; // Listed in MSDN database catalog.
			public const string ColumnName     = "COLUMN_NAME"; // Listed in MSDN database catalog.
		}

		/// <summary>
		/// Column names of the "ForeignKeys" collection. There is one row per column of a foreign
		/// key.
		/// </summary>
		private static class ForeignKeyInfo
		{
			public const string CollectionName          = "ForeignKeys"; // Added on System.Data.SQLite

			public const string Catalog                 = "CONSTRAINT_CATALOG"; // Listed in MSDN database catalog.
			public const string Schema                  = "CONSTRAINT_SCHEMA"; // Listed in MSDN database catalog.
			public const string Name                    = "CONSTRAINT_NAME"; // Listed in MSDN database catalog.
			public const string TableSchema             = "TABLE_SCHEMA"; // Listed in MSDN database catalog.
			public const string TableName               = "TABLE_NAME"; // Listed in MSDN database catalog.
			public const string ColumnName              = "FKEY_FROM_COLUMN";
			public const string ReferencedTableCatalog  = "FKEY_TO_CATALOG";
			public const string ReferencedTableSchema   = "FKEY_TO_SCHEMA";
			public const string ReferencedTableName     = "FKEY_TO_TABLE";
			public const string ReferencedColumnName    = "FKEY_TO_COLUMN";
		}

		#endregion

		#region Overridden methods

		/// <summary>
		/// Returns an enumeration of <see cref="SchemaItem"/> descriptors, each of which describes a table, view,
		/// index or foreign key in the catalog of the specified connection. 
		/// </summary>
		/// <param name="connection">The connection to a SQLite database.</param>
		/// <param name="schemaType">One of the values of the <see cref="SchemaType"/> enumeration.</param>
		/// <param name="filter">A <see cref="RelationalModel.Definition.SchemaFilter"/> containing the name of the database scheme and/or
		/// a regular expression used to filter the resulting <see cref="RelationalModel.Definition.SchemaItem"/> collection.The regular expression
		/// must be a valid .NET regular expression.</param>
		/// <returns>An <see cref="IEnumerable&lt;SchemaItem&gt;"/> interface, one of whose implementations implements
		/// enumeration of <see cref="RelationalModel.Definition.SchemaItem"/></returns>
		/// <exception cref="ArgumentNullException"><i>connection</i> is null.</exception>
		/// <exception cref="InvalidEnumArgumentException"><i>schemaType</i> is a value other than
		/// the values defined by the <see cref="SchemaType"/> enumeration.</exception>
		protected override IEnumerable<SchemaItem> GetSchemaImpl(DbConnection connection, SchemaType schemaType, ISchemaFilter filter)
		{
			if (connection == null)
				throw new ArgumentNullException("connection");

			var relFilter = filter as SchemaFilter;
			// Restriction slots are 0 for catalog (always left null), 1 for schema and 2 for item
			// name.
			var restrictionValues = new string[3];
			if (relFilter != null)
			{
				restrictionValues[1] = relFilter.SchemaName;
				restrictionValues[2] = relFilter.SchemaItemName;
			}

			if (string.IsNullOrEmpty(restrictionValues[1])) // Schema name is not specified.
			{
				// When no schema is given, the connection's database name is used as the schema
				// restriction.
				restrictionValues[1] = connection.Database;
			}

			switch (schemaType)
			{
				case SchemaType.Table:
				case SchemaType.View:
					// The lazy iterators are run to completion here, while the connection is still
					// usable, and returned read-only. Columns are read only when View is
					// requested, and in that case they are read for every row listed, including
					// base tables.
					return GetTableSchema(connection, restrictionValues, (schemaType == SchemaType.View)).ToList().AsReadOnly();
				case SchemaType.Index:
					return GetIndexSchema(connection, restrictionValues).ToList().AsReadOnly();
				case SchemaType.ForeignKey:
					return GetForeignKeySchema(connection, restrictionValues).ToList().AsReadOnly();
				// SQLite has no stored procedures or functions, so Routine always yields an empty
				// array.
				case SchemaType.Routine: // SQLite does not include procedures or functions.
				{
					return new SchemaItem[0];
				}
				default:
					// Any other enum value, including an undefined cast integer, is rejected.
					throw new InvalidEnumArgumentException("schemaType", (int) schemaType, typeof (SchemaType));
			}
		}

		#endregion

		#region Helpers

		private IEnumerable<SchemaItem> GetTableSchema(DbConnection connection, string[] restrictionValues, bool getColumns)
		{
			var tables = connection.GetSchema(TableInfo.CollectionName, restrictionValues);
			// System.Data.SQLite lists no views among the tables; they come from their own collection.
			var views = connection.GetSchema(TableInfo.ViewsCollectionName, restrictionValues);
			foreach (DataRow row in tables.Rows.Cast<DataRow>().Concat(views.Rows.Cast<DataRow>()))
			{
				var tableSchema = row[TableInfo.Schema].ToString();
				var tableName = row[TableInfo.Name].ToString();
				var tableType = row.Table == views ? RelationalModel.Definition.TableType.View : ConvertToTableType(row[TableInfo.Type]);
				// KeyInfo is requested only for base tables. Views and system objects get
				// SchemaOnly.
				var columns = getColumns ? GetColumnSchema(connection, tableSchema, tableName, tableType == RelationalModel.Definition.TableType.Table) : null;

				// System tables and views convert without error but match no case here, so they
				// are silently skipped.
				switch (tableType)
				{
					case RelationalModel.Definition.TableType.Table:
						yield return new RelationalModel.Definition.Table(tableSchema, tableName, columns);
						break;
					case RelationalModel.Definition.TableType.View:
						yield return new RelationalModel.Definition.View(tableSchema, tableName, columns);
						break;
				}
			}
		}

		private IEnumerable<Column> GetColumnSchema(IDbConnection connection, string tableSchema, string tableName, bool isTable)
		{
			try
			{
				// System.Data.SQLite does not return Columns from the GetSchema("Columns") method and there seems
				//	to be no way around this. Direct SQL needs to be used instead.
				using (var command = connection.CreateCommand())
				{
					// Only the table name goes into the SQL, and doubling each embedded double
					// quote keeps it a single quoted identifier (my"tab becomes "my""tab"). LIMIT
					// 0 returns no rows, so only the result set's column metadata is read. The
					// tableSchema argument is not used in the query.
					command.CommandText = string.Format("SELECT * FROM \"{0}\" LIMIT 0", tableName.Replace("\"", "\"\""));
					command.CommandType = CommandType.Text;

					// Base tables are opened with KeyInfo so key and column-origin details come
					// back with the metadata. Views are opened with SchemaOnly.
					using (var reader = command.ExecuteReader(isTable ? CommandBehavior.KeyInfo : CommandBehavior.SchemaOnly))
					{
						return GetSchema(reader).OfType<RelationalModel.Definition.Column>();
					}
				}
			}
			catch (Exception e)
			{
				// A failure on one table is logged and gives an empty column list, so discovery of
				// the remaining tables goes on.
				SemanticModeling.Diagnostics.DiagContext.DataSourceView.TraceError("Unable to get columns for table '{0}'. {1}", tableName, e);
				// This error should not stop whole table schema discovery, we'll just send back an empty collection
				return new Column[0];
			}
		}

		private static IEnumerable<SchemaItem> GetIndexSchema(DbConnection connection, string[] restrictionValues)
		{
			var tableIndices = connection.GetSchema(IndexInfo.CollectionName, restrictionValues).Rows;
			var indexColumns = connection.GetSchema(IndexColumnInfo.CollectionName, restrictionValues).Rows;

			// Every index row is paired with every index-column row, and only pairs that agree on
			// catalog, schema, index name and table name are kept. An index with no matching
			// column rows yields nothing and drops out.
			var indices = from DataRow row in tableIndices
						  from DataRow columnRow in indexColumns
						  where row[IndexInfo.Catalog].Equals(columnRow[IndexColumnInfo.Catalog]) &&
								row[IndexInfo.Schema].Equals(columnRow[IndexColumnInfo.Schema]) &&
								row[IndexInfo.Name].Equals(columnRow[IndexColumnInfo.Name]) &&
								row[IndexColumnInfo.TableName].Equals(columnRow[IndexColumnInfo.TableName])
						  let indexName = row[IndexInfo.Name].ToString()
						  let isPrimaryKey = (bool)row[IndexInfo.IsPrimaryKey]
						  let isUnique = (bool)row[IndexInfo.IsUnique]
						  let columnName = columnRow[IndexColumnInfo.ColumnName].ToString()
						  select new { name = indexName, isPrimaryKey, isUnique, columnName };

			// One Index is built per index name. The primary-key and unique flags are taken from
			// its first row, and the columns keep the order their rows were returned in.
			return from x in indices.ToList()
				   group x by x.name into y
				   select new Index(string.Empty,
									y.Key,
									y.First().isPrimaryKey,
									y.First().isUnique,
									y.Select(x => new IndexedColumn(x.columnName)));
		}

		private static IEnumerable<SchemaItem> GetForeignKeySchema(DbConnection connection, string[] restrictionValues)
		{
			// Since SQLite does not provide the name of the PK referenced by the FK, we must resolve this by comparing
			//	columns.
			var referencedKeys = GetForeignKeyReferencedKeys(connection, restrictionValues);

			// fullName must use the same format and culture as GetForeignKeyReferencedKeys. Both
			// methods read the same collection with the same restrictions, so every key looked up
			// here exists there.
			var foreignKeys = (from DataRow row in connection.GetSchema(ForeignKeyInfo.CollectionName, restrictionValues).Rows
							   let fullName = String.Format("{0}:{1}:{2}", Convert.ToString(row[ForeignKeyInfo.Catalog], CultureInfo.InvariantCulture), Convert.ToString(row[ForeignKeyInfo.Schema], CultureInfo.InvariantCulture), Convert.ToString(row[ForeignKeyInfo.Name], CultureInfo.InvariantCulture))
							   let name = (string) row[ForeignKeyInfo.Name]
							   let referencedName = referencedKeys[fullName]
							   let sourceTableSchema = Convert.ToString(row[ForeignKeyInfo.TableSchema])
							   let sourceTableName = Convert.ToString(row[ForeignKeyInfo.TableName])
							   let sourceColumn = Convert.ToString(row[ForeignKeyInfo.ColumnName])
							   let targetTableSchema = Convert.ToString(row[ForeignKeyInfo.ReferencedTableSchema])
							   let targetTableName = Convert.ToString(row[ForeignKeyInfo.ReferencedTableName])
							   let targetColumn = Convert.ToString(row[ForeignKeyInfo.ReferencedColumnName])
							   select new
								   {
									   fkeyName = name,
									   pkeyName = referencedName,
									   target = new ColumnReference(targetTableSchema, targetTableName, targetColumn),
									   source = new ColumnReference(sourceTableSchema, sourceTableName, sourceColumn)
								   })
				.ToList();

			// Rows are grouped by the bare constraint name, not by fullName. The referenced key
			// and flags come from the first row of each group, and the column pairs keep row
			// order.
			return from x in foreignKeys
				   group x by x.fkeyName into y
				   select new ForeignKey(string.Empty,
										y.Key,
										y.First().pkeyName,
										y.Select(x => new ConstraintRelation(x.source, x.target)));
		}

		private static IDictionary<string, string> GetForeignKeyReferencedKeys(DbConnection connection, string[] restrictionValues)
		{
			// The objective of this method is to return a dictionary of string key / values, where the keys are essentially the
			//	name of the foreign keys and the values are the name of the referenced primary keys relative to the foreign key.
			Dictionary<string, string> referencedKeys = new Dictionary<string, string>();

			// A temporary dictionary is used to store the referenced columns of each foreign key. This can be evaluated at the end to match
			//	each primary key and set the value in the dictionary above.
			Dictionary<string, KeyValuePair<string /* Source ForeignKey Reference */, IList<string> /* Source ForeignKey Columns*/>> referencedColumns =
				new Dictionary<string, KeyValuePair<string /* Source ForeignKey Reference */, IList<string> /* Source ForeignKey Columns*/>>();

			// Obtain a collection of referenced columns for each table and foreign key pair.
			foreach (DataRow row in connection.GetSchema(ForeignKeyInfo.CollectionName, restrictionValues).Rows)
			{
				// This key has the form "catalog:schema:constraint". It must be built exactly as
				// in GetForeignKeySchema, because that method looks each foreign key up in the
				// returned dictionary by this string.
				string fullName = string.Format("{0}:{1}:{2}", Convert.ToString(row[ForeignKeyInfo.Catalog], CultureInfo.InvariantCulture), Convert.ToString(row[ForeignKeyInfo.Schema], CultureInfo.InvariantCulture), Convert.ToString(row[ForeignKeyInfo.Name], CultureInfo.InvariantCulture));
				// This key has the form "catalog:schema:table", which is the same form as
				// tableFullName below, so the referenced table can be looked up among the index
				// columns.
				string referencedFullName = string.Format("{0}:{1}:{2}", Convert.ToString(row[ForeignKeyInfo.ReferencedTableCatalog], CultureInfo.InvariantCulture), Convert.ToString(row[ForeignKeyInfo.ReferencedTableSchema], CultureInfo.InvariantCulture), Convert.ToString(row[ForeignKeyInfo.ReferencedTableName], CultureInfo.InvariantCulture));
				KeyValuePair<string, IList<string>> referencedTableColumns;
				// A foreign key over several columns comes back as one row per column. Rows
				// sharing a fullName are collected into one list, in the order the rows are
				// returned.
				if (!referencedColumns.TryGetValue(fullName, out referencedTableColumns))
				{
					referencedTableColumns = new KeyValuePair<string, IList<string>>(referencedFullName, new List<string>());
					referencedColumns.Add(fullName, referencedTableColumns);
				}

				// Add the referenced column...
				referencedTableColumns.Value.Add(Convert.ToString(row[ForeignKeyInfo.ReferencedColumnName], CultureInfo.InvariantCulture));
			}

			// Acquires all index columns grouped by table and index. The foreign key / primary key names are not returned anywhere
			//	in the GetSchema methods, so this is a workaround. The references between the two are still returned through GetSchema however,
			//	so we can resolve their names by comparing columns in each.
			Dictionary<string, Dictionary<string, IList<string>>> primaryKeys = new Dictionary<string, Dictionary<string, IList<string>>>();
			// No restrictions are passed here, so index columns for every table are read. This
			// means the referenced table is found even when it lies outside the requested filter.
			foreach (DataRow row in connection.GetSchema(IndexColumnInfo.CollectionName).Rows)
			{
				string tableFullName = string.Format("{0}:{1}:{2}", Convert.ToString(row[IndexColumnInfo.Catalog], CultureInfo.InvariantCulture), Convert.ToString(row[IndexColumnInfo.Schema], CultureInfo.InvariantCulture), Convert.ToString(row[IndexColumnInfo.TableName], CultureInfo.InvariantCulture));
				string constraintName = Convert.ToString(row[IndexColumnInfo.Name], CultureInfo.InvariantCulture);

				// Ensure that the table has been registered with the table collection.
				Dictionary<string, IList<string>> primaryKeyCollection;
				if (!primaryKeys.TryGetValue(tableFullName, out primaryKeyCollection))
				{
					primaryKeyCollection = new Dictionary<string, IList<string>>();
					primaryKeys.Add(tableFullName, primaryKeyCollection);
				}

				// Ensure that the index has been registered with the table.
				IList<string> constraintColumns;
				if (!primaryKeyCollection.TryGetValue(constraintName, out constraintColumns))
				{
					constraintColumns = new List<string>();
					primaryKeyCollection.Add(constraintName, constraintColumns);
				}

				// Append the column name...
				constraintColumns.Add(Convert.ToString(row[IndexColumnInfo.ColumnName], CultureInfo.InvariantCulture));
			}

			// This is the important part of the operation that will match the columns of the foreign key references and the columns of the
			//	primary key subject to match the relevant resolved name.
			foreach (KeyValuePair<string, KeyValuePair<string, IList<string>>> reference in referencedColumns)
			{
				// Look up the indexes of the table referenced by the foreign key...
				Dictionary<string, IList<string>> candidateConstraints;
				// A referenced table with no indexes gets an empty candidate set, so the name
				// resolves to an empty string.
				if (!primaryKeys.TryGetValue(reference.Value.Key, out candidateConstraints))
					candidateConstraints = new Dictionary<string, IList<string>>();

				// Now, search all columns that match exactly how big the foreign key reference is - this is our name match...
				var resolvedName = string.Empty;
				foreach (var primaryKeyRef in candidateConstraints)
				{
					var fkeyDep = reference.Value.Value;
					var pkeyDep = primaryKeyRef.Value;

					// Will both appear to target the same thing? A simple test to see whether the dependencies are the size and
					//	then to see whether or not the dependant columns are in the same order as each other...
					var isMatch = fkeyDep.Count == pkeyDep.Count;
					if (isMatch)
					{
						// The comparison is positional and case-sensitive. A foreign key on (a, b)
						// does not match an index on (b, a), and "ID" does not match "id".
						for (var index = 0; index < fkeyDep.Count && index < pkeyDep.Count; index++)
						{
							if (fkeyDep[index] != pkeyDep[index])
							{
								// Not a match...
								isMatch = false;
								break;
							}
						}
					}

					if (isMatch)
					{
						// The first matching index in dictionary enumeration order wins. If
						// several indexes have the same column list, which one is picked is not
						// defined by the code.
						resolvedName = primaryKeyRef.Key;
						break;
					}
				}

				// Add the resolved name...
				referencedKeys.Add(reference.Key, resolvedName);
			}

			return referencedKeys;
		}

		/// <summary>
		/// The text is compared upper-cased, so "table" and "TABLE" map alike. Any unlisted type
		/// throws NotSupportedException, which stops the whole table enumeration.
		/// </summary>
		private static TableType ConvertToTableType(object type)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			switch (type.ToString().ToUpperInvariant())
			{
				case "SYSTEM_TABLE":
					return RelationalModel.Definition.TableType.SystemTable;
				case "SYSTEM_VIEW":
					return RelationalModel.Definition.TableType.SystemView;
				case "TABLE":
					return RelationalModel.Definition.TableType.Table;
				case "VIEW":
					return RelationalModel.Definition.TableType.View;
				default:
					break;
			}

			// Unknown.
			throw new NotSupportedException();
		}
		#endregion
	}
}
