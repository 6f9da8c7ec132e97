namespace QuaveRen.DataModel.DataProviders.MSSQL
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Data.Common;
	using System.Linq;
	using QuaveRen.DataModel.SemanticModeling.Data;
	using QuaveRen.DataModel.SemanticModeling.Data.Definition;
	using QuaveRen.DataModel.SemanticModeling.Diagnostics;
	using QuaveRen.DataModel.SemanticModeling.RelationalModel;
	using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
	using DbConnection = System.Data.Common.DbConnection;
	using SchemaType = QuaveRen.DataModel.SemanticModeling.Data.SchemaType;
	using IDataReader = System.Data.IDataReader;
	using IDbCommand = System.Data.IDbCommand;
	using DbCommand = System.Data.Common.DbCommand;
	using CommandType = System.Data.CommandType;
	using CommandBehavior = System.Data.CommandBehavior;
	
	/// <summary>
	/// MS SQL Database schema provider.
	/// </summary>
	/// <seealso cref="SchemaProvider"/>
	public sealed class MsSqlSchemaProvider : SchemaProvider
	{
		#region Fields

		/// <summary><a href="https://msdn.microsoft.com/en-us/library/ms143432(v=sql.120).aspx">SQL Server maximum column size</a>.</summary>
		private const int MaxBinarySize = 8000;

		/// <summary><a href="https://msdn.microsoft.com/en-us/library/ms176089(v=sql.120).aspx">SQL Server maximum char column size</a>.</summary>
		private const int MaxCharSize = 8000;

		/// <summary><a href="https://msdn.microsoft.com/en-us/library/ms176089(v=sql.120).aspx">SQL Server maximum nchar column size</a>.</summary>
		private const int MaxNCharSize = 4000;

		/// <summary>SQL Server maximum precision.</summary>
		private const int MaxPrecision = 38;

		/// <summary>
		/// Defines query for procedures.
		/// </summary>
		/// <seealso href="https://www.mssqltips.com/sqlservertip/1693/check-the-version-of-your-sql-server-database/"/>
		private const string ProceduresQuery =
			"SELECT SCHEMA_NAME([schema_id]) AS [Schema], [name] AS [Name], [type] AS [Type]\r\n" +
							"\t\t\t\t\t\t\t\t\t\t\t\t FROM sys.procedures\r\n" +
							"\t\t\t\t\t\t\t\t\t\t\t\t WHERE objectproperty([object_id], 'IsProcedure') = 1 AND objectproperty([object_id], 'IsMSShipped') = 0 \r\n" +
							"\t\t\t\t\t\t\t\t\t\t\t\t AND [name] NOT LIKE 'sp[_]%diagram%'";

		/// <summary>
		/// Defines query restriction by procedure schema.
		/// </summary>
		private const string ProceduresQuerySchemaRestriction = " AND SCHEMA_NAME([schema_id]) LIKE @ProcedureSchema";

		/// <summary>
		/// Defines query restriction by procedure name.
		/// </summary>
		private const string ProceduresQueryNameRestriction = " AND [name] LIKE @ProcedureName";

		/// <summary>
		/// Defines query for tables/view.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms507812.aspx"/>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms178541.aspx"/>
		private const string TablesQuery = "EXEC sp_tables_rowset;2 @TableSchema";

		/// <summary>
		/// Defines query for specific table/view.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms178541.aspx"/>
		private const string TableQuery = "EXEC sp_tables_rowset @TableName, @TableSchema";

		/// <summary>
		/// Defines query for indexes.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms180964.aspx"/>
		private const string IndexesQuery = "EXEC sp_indexes_rowset;2 NULL, @TableSchema";

		/// <summary>
		/// Defines query for foreign keys.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms99965.aspx"/>
		private const string ForeignKeysQuery = "EXEC sp_foreign_keys_rowset;3 @PK_TableSchema, NULL, @FK_TableSchema, NULL";

		/// <summary>
		/// Defines query for table's indexes.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms180964.aspx"/>
		private const string TableIndexesQuery = "EXEC sp_indexes_rowset @TableName, NULL, @TableSchema";

		/// <summary>
		/// Defines query for procedure's parameters.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms181535(v=sql.120).aspx"/>
		private const string ParameterQuery = "EXEC sp_procedure_params_rowset @Name, NULL, @Schema";

		#endregion

		/// <summary>
		/// Gets the schema items using the specified connection.
		/// </summary>
		/// <param name="connection">The database connection.</param>
		/// <param name="schemaType">The schema type.</param>
		/// <param name="filter">A set of restrictions or conditions to be used by a query to obtain a set of database metadata.</param>
		/// <returns>Database schema items.</returns>
		/// <exception cref="ArgumentException"><paramref name="connection"/> is a null reference.</exception>
		/// <exception cref="NotSupportedException">Filter with defined catalog name is used.</exception>
		protected override IEnumerable<SchemaItem> GetSchemaImpl(DbConnection connection, SchemaType schemaType, ISchemaFilter filter)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}

			var schemaFilter = filter as SchemaFilter;
			switch (schemaType)
			{
				case SchemaType.Tables:
				case SchemaType.Views:
					// The result is materialised here, so all table and column queries run before
					// the call returns.
					return this.GetTables(connection, schemaFilter, schemaType == SchemaType.Views).ToList().AsReadOnly();
				case SchemaType.Indexes:
					return GetIndexes(connection, schemaFilter);
				case SchemaType.ForeignKeys:
					return GetForeignKeys(connection);
				case SchemaType.Procedure:
					return GetProcedures(connection, schemaFilter);
				default:
					throw new InvalidEnumArgumentException("schemaType", (int)schemaType, typeof(SchemaType));
			}
		}

		/// <inheritdoc/>
		/// <remarks>
		/// Updates table's columns with provider specific information.
		/// </remarks>
		public override IEnumerable<SchemaItem> GetSchema(IDataReader reader)
		{
			return base.GetSchema(reader).Select(UpdateColumn);
		}

		/// <summary>
		/// Gets the column definition including provider specific information.
		/// </summary>
		/// <param name="item">The base item definition.</param>
		/// <returns>The updated column definition.</returns>
		private static SchemaItem UpdateColumn(SchemaItem item)
		{
			var column = (Column)item;
			Type dataType = column.DataType;
			int providerType = column.ProviderType;
			MsSqlDbType specialType;
			bool isSpecialType = false;
			// The match is on the full CLR type name as a string, so the SQL Server spatial and
			// hierarchy types are recognised without referencing their assembly. Comparing Type
			// objects directly would need that reference.
			if (dataType != null && SpecialTypes.TryGetValue(column.DataType.ToString(), out specialType))
			{
				dataType = typeof(object);
				providerType = (int)specialType;
				isSpecialType = true;
			}

			int size = column.Size;
			// The switch reads the original column.ProviderType, not the local providerType. A
			// geography, geometry or hierarchyid column therefore reaches the default branch and
			// is rebuilt with object as its type and the special provider type.
			switch (column.ProviderType)
			{
				case (int)MsSqlDbType.Binary:
					// A size the provider reports above the server limit is clamped. For example,
					// a binary column reported as 10000 becomes 8000.
					size = Math.Min(size, MaxBinarySize);
					break;
				case (int)MsSqlDbType.Char:
					size = Math.Min(size, MaxCharSize);
					break;
				case (int)MsSqlDbType.NChar:
					// nchar holds two bytes per character, so its character limit is half the byte
					// limit: 4000 rather than 8000.
					size = Math.Min(size, MaxNCharSize);
					break;
				default:
					// Columns that need no size cap and no type change are returned as the same
					// instance. Only the capped or special columns cost a new Column.
					if (!isSpecialType)
					{
						return column;
					}

					break;
			}

			// Every other property is copied unchanged. Only the type, size and provider type can
			// differ from the input column.
			return new Column(column.Name, dataType, size, column.IsNullable, column.IsAutoIncrement, column.IsLong)
			{
				IsReadOnly = column.IsReadOnly,
				NumericPrecision = column.NumericPrecision,
				NumericScale = column.NumericScale,
				ProviderType = providerType,
			};
		}

		/// <summary>
		/// Gets the tables using the specified connection.
		/// </summary>
		/// <param name="connection">The database connection.</param>
		/// <param name="filter">A set of restrictions or conditions to be used by a query to obtain a set of database metadata.</param>
		/// <param name="withColumns">Get columns independly or schema table shoul return columns.</param>
		/// <returns>Database table definitions.</returns>
		private IEnumerable<SchemaItem> GetTables(DbConnection connection, SchemaFilter filter, bool withColumns)
		{
			var schemaName = filter != null ? filter.SchemaName : null;
			var schemaItemName = filter != null ? filter.SchemaItemName : null;

			using (DbCommand command = connection.CreateCommand())
			{
				// A table name switches to the single-table rowset. Without one, every table and
				// view in the schema, or in all schemas when the schema is null, is listed.
				if (string.IsNullOrEmpty(schemaItemName))
				{
					command.CommandText = TablesQuery;
					CreateParameter(command, "TableSchema", schemaName);
				}
				else
				{
					command.CommandText = TableQuery;
					CreateParameter(command, "TableName", schemaItemName);
					CreateParameter(command, "TableSchema", schemaName);
				}

				using (DbDataReader reader = command.ExecuteReader())
				{
					// System tables, system views and synonyms are filtered out. Only user tables
					// and views are returned.
					var tableCollection = (from record in reader.ReadAll()
										   let type = GetTableType(record.GetString("TABLE_TYPE"))
										   where type == TableType.Table || type == TableType.View
										   select new { record, type })
						.Select(g => new { Type = g.type, Schema = reader.GetString("TABLE_SCHEMA"), Name = reader.GetString("TABLE_NAME") })
						.ToList();

					return tableCollection
						.Select(row => new
						{
							row,
							columns = withColumns ? 
								GetColumns(connection, row.Schema, row.Name, row.Type == TableType.Table) 
								: new Column[0]
						}).Select(g => g.row.Type == TableType.View ?
						(SchemaItem)new View(g.row.Schema, g.row.Name, g.columns)
						: new Table(g.row.Schema, g.row.Name, g.columns))
						;
				}
			}
		}

		/// <summary>
		/// Gets the table columns using the specified connection.
		/// </summary>
		/// <param name="connection">The database connection.</param>
		/// <param name="tableSchema">Schema of the table that the column belongs to.</param>
		/// <param name="tableName">Name of the table that the column belongs to.</param>
		/// <param name="isTable">Is this a table or a view.</param>
		/// <returns>
		/// Table's columns definition.
		/// </returns>
		private IEnumerable<Column> GetColumns(DbConnection connection, string tableSchema, string tableName, bool isTable)
		{
			try
			{
				using (var command = connection.CreateCommand())
				{
					// TOP 0 returns no rows, so only the result metadata is read from the table or
					// view.
					command.CommandText = $"SELECT TOP 0 * FROM [{EscapeIdentifier(tableSchema)}].[{EscapeIdentifier(tableName)}]";
					command.CommandType = CommandType.Text;

					// KeyInfo adds key and base-column information, which only tables provide.
					// Views get the cheaper SchemaOnly.
					using (var reader = command.ExecuteReader(isTable
																? CommandBehavior.KeyInfo
																: CommandBehavior.SchemaOnly))
					{
						// Columns are kept if their type is byte[], Guid or TimeSpan, or a
						// primitive type that is not spatial or hierarchyid. Any other
						// object-typed column is omitted.
						return this.GetSchema(reader).OfType<Column>()
							.Where(x => x.DataType != null && (x.DataType == typeof(byte[]) 
							|| x.DataType == typeof(Guid) 
							|| x.DataType == typeof(TimeSpan) 
							|| Type.GetTypeCode(x.DataType) != TypeCode.Object 
							&& !UnsupportedTypes.Contains((MsSqlDbType)x.ProviderType)));
					}
				}
			}
			catch (Exception e)
			{
				// A failure on one table is logged and gives that table no columns, so the rest of
				// the listing continues.
				DiagContext.DataSourceView.TraceError("Unable to get columns for table '[{0}].[{1}]'. {2}", tableSchema, tableName, e);
				return new Column[0];
			}
		}

		/// <summary>
		/// Gets the indexes using the specified connection.
		/// </summary>
		/// <param name="connection">The database connection.</param>
		/// <param name="filter">A set of restrictions or conditions to be used by a query to obtain a set of database metadata.</param>
		/// <returns>Database index definitions.</returns>
		private static IEnumerable<SchemaItem> GetIndexes(DbConnection connection, SchemaFilter filter)
		{
			var schemaName = filter != null ? filter.SchemaName : null;
			var schemaItemName = filter != null ? filter.SchemaItemName : null;

			// Unlike tables, only null chooses the all-indexes query. An empty name is passed on
			// to the per-table query.
			var query = schemaItemName == null ? IndexesQuery : TableIndexesQuery;
			using (DbCommand command = connection.CreateCommand())
			{
				command.CommandText = query;
				CreateParameter(command, "TableSchema", schemaName);
				// Both parameters are added for both queries. The all-indexes text names only
				// @TableSchema.
				CreateParameter(command, "TableName", schemaItemName);
				
				using (DbDataReader reader = command.ExecuteReader())
				{
					var indexCollection = (from record in reader.ReadAll()
										   let name = record.GetString("INDEX_NAME")
										   let isPrimaryKey = record.GetBoolean("PRIMARY_KEY")
										   let isUnique = record.GetBoolean("UNIQUE")
										   select new { record, name, isPrimaryKey, isUnique })
											.Select(g => new { TableSchema = g.record.GetString("TABLE_SCHEMA"), TableName = g.record.GetString("TABLE_NAME"), Name = g.name, IsPrimaryKey = g.isPrimaryKey, IsUnique = g.isUnique, ColumnName = g.record.GetString("COLUMN_NAME") })
											.GroupBy(row => new { row.TableSchema, row.TableName, row.Name })
											.Select(g => new { g, first = g.First() })
											.Select(
												g => new Index(
							string.Empty,
							g.g.Key.Name,
							g.first.IsPrimaryKey,
							g.first.IsUnique,
							g.g.Select(y => new IndexedColumn(y.ColumnName))))
											;

					return indexCollection.ToList().AsReadOnly();
				}
			}
		}

		/// <summary>
		/// Gets the foreign keys using the specified connection.
		/// </summary>
		/// <param name="connection">The database connection.</param>
		/// <returns>The database foreign key definitions.</returns>
		private static IEnumerable<SchemaItem> GetForeignKeys(DbConnection connection)
		{
			using (DbCommand command = connection.CreateCommand())
			{
				command.CommandText = ForeignKeysQuery;
				// Null schemas make the rowset return foreign keys across all schemas. The filter
				// is not applied here.
				CreateParameter(command, "PK_TableSchema", null);
				CreateParameter(command, "FK_TableSchema", null);

				using (DbDataReader reader = command.ExecuteReader())
				{
					var keyCollection = (from record in reader.ReadAll()
											let name = record.GetString("FK_NAME")
											let referencedKeyName = record.GetString("PK_NAME")
											let targetTableSchema = record.GetString("FK_TABLE_SCHEMA")
											let targetTableName = record.GetString("FK_TABLE_NAME")
											let targetColumnName = record.GetString("FK_COLUMN_NAME")
											let sourceTableSchema = record.GetString("PK_TABLE_SCHEMA")
											let sourceTableName = record.GetString("PK_TABLE_NAME")
											let sourceColumnName = record.GetString("PK_COLUMN_NAME")
											select
												new
												{
													// Source is the referencing (FK) column and Target
													// is the referenced (PK) column, despite the source
													// and target names of the local variables.
													Name = name,
													ReferencedName = referencedKeyName,
													Source = new ColumnReference(targetTableSchema, targetTableName, targetColumnName),
													Target = new ColumnReference(sourceTableSchema, sourceTableName, sourceColumnName)
												})
						.GroupBy(row => row.Name)
						.Select(
							g =>
							new ForeignKey("", g.Key, g.First().ReferencedName, g.Select(y => new ConstraintRelation(y.Source, y.Target))));
					return keyCollection.ToList().AsReadOnly();
				}
			}
		}

		/// <summary>
		/// Gets the procedures using the specified connection.
		/// </summary>
		/// <param name="connection">The database connection.</param>
		/// <param name="filter">A set of restrictions or conditions to be used by a query to obtain a set of database metadata.</param>
		/// <returns>Database procedure definitions.</returns>
		/// <exception cref="NotSupportedException">Filter with defined catalog name is used.</exception>
		private static IEnumerable<SchemaItem> GetProcedures(DbConnection connection, SchemaFilter filter)
		{
			// Catalog filtering is rejected only for procedures. Tables and indexes ignore
			// CatalogName.
			if (filter != null && !string.IsNullOrEmpty(filter.CatalogName))
			{
				throw new NotSupportedException("CatalogName is not supported");
			}

			// Older servers get an empty list here rather than a query error.
			if (!CheckCompatibleVersion(connection.ServerVersion, 9))
			{
				return new Procedure[0];
			}

			var schemaName = filter != null ? filter.SchemaName : null;
			var procedureName = filter != null ? filter.SchemaItemName : null;

			using (DbCommand command = connection.CreateCommand())
			{
				command.CommandText = ProceduresQuery;
				if (!string.IsNullOrEmpty(schemaName))
				{
					command.CommandText += ProceduresQuerySchemaRestriction;
					// Each restriction clause is appended together with its own parameter, so no
					// unused parameters are sent. LIKE lets the caller pass wildcard patterns.
					CreateParameter(command, "ProcedureSchema", schemaName);
				}

				if (!string.IsNullOrEmpty(procedureName))
				{
					command.CommandText += ProceduresQueryNameRestriction;
					CreateParameter(command, "ProcedureName", procedureName);
				}

				IEnumerable<Procedure> funcCollection;
				using (DbDataReader reader = command.ExecuteReader())
				{
					funcCollection = (from record in reader.ReadAll()
												let schema = record.GetString("Schema")
												let name = record.GetString("Name")
												let type = GetProcedureType(record.GetString("Type"))
												select new { record, schema, name, type })
												.Select(g => new { g, g.type })
												.Where(g => g.type == ProcedureType.Procedure)
												.Select(g => new Procedure(g.g.schema, g.g.name, (IEnumerable<Parameter>)null, null))
												.ToList()
												.AsReadOnly();
				}

				// Each procedure costs one parameter query. The return-value row is split off from
				// the inputs and passed separately.
				var inputCollection = from func in funcCollection
									  select new { func, parameters = GetParameters(connection, func.Schema, func.Name) };
				var result = from func in inputCollection
							 select new { func, inputs = (from x in func.parameters where x.Mode != ParameterMode.ResultReturn select x).ToList() };
				var procedures = from func in result
								 let parameter = func.func.parameters.FirstOrDefault(x => x.Mode == ParameterMode.ResultReturn)
								 select new Procedure(func.func.func.Schema, func.func.func.Name, func.inputs, parameter);

				return procedures.ToList().AsReadOnly();
			}
		}
	
		/// <summary>
		/// Checks the provider and database versions.
		/// </summary>
		/// <param name="serverVersion">The server version.</param>
		/// <param name="minimalVersion">The minimal version number.</param>
		/// <returns>Boolean value indicating the specified server version is compatible with given minimal version number.</returns>
		private static bool CheckCompatibleVersion(string serverVersion, int minimalVersion)
		{
			if (string.IsNullOrEmpty(serverVersion))
			{
				// A missing or unparseable version is treated as compatible, so the procedure
				// query is still tried.
				return true;
			}

			// Only the text before the first dot is read as the major version. For example,
			// "8.00.2039" gives 8, which is below 9, so no procedures are listed. The query reads
			// sys.procedures, a catalog view that servers from version 9 provide.
			var majorString = serverVersion.Split(new[] { '.' }, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
			if (string.IsNullOrEmpty(majorString))
			{
				return true;
			}

			int major;
			if (!int.TryParse(majorString, out major))
			{
				return true;
			}

			return major >= minimalVersion;
		}

		/// <summary>
		/// Gets the parameters using the specified connection.
		/// </summary>
		/// <param name="connection">The database connection.</param>
		/// <param name="procedureSchema">Procedure's schema.</param>
		/// <param name="procedureName">Procedure's name.</param>
		/// <returns>Procedure's parameter definitions.</returns>
		private static IList<Parameter> GetParameters(DbConnection connection, string procedureSchema, string procedureName)
		{
			using (DbCommand command = connection.CreateCommand())
			{
				command.CommandText = ParameterQuery;
				CreateParameter(command, "Name", procedureName);
				CreateParameter(command, "Schema", procedureSchema);

				using (DbDataReader reader = command.ExecuteReader())
				{
					var paramCollection = (from record in reader.ReadAll()
																	let name = record.GetString("PARAMETER_NAME")
																	let position = record.GetInt32("ORDINAL_POSITION")
																	let kind = (ParameterKind)record.GetInt32("PARAMETER_TYPE")
																	let isNullable = record.GetInt32("IS_NULLABLE") != 0
																	let hasDefault = record.GetInt32("PARAMETER_HASDEFAULT") != 0
																	let mode = GetParameterMode(kind)
																	let size = record.IsDBNull("CHARACTER_MAXIMUM_LENGTH") ? default(int?) : record.GetInt32("CHARACTER_MAXIMUM_LENGTH")
																	let precision = record.IsDBNull("NUMERIC_PRECISION") ? default(int?) : record.GetInt32("NUMERIC_PRECISION")
																	let scale = record.IsDBNull("NUMERIC_SCALE") ? default(int?) : record.GetInt32("NUMERIC_SCALE")
																	let nativeType = record.GetString("TYPE_NAME")
																	let parameter = new Parameter(name, MapDataType(nativeType), UpdateNativeType(nativeType, size, precision, scale), mode, hasDefault, isNullable)
																	select new { key = position, value = parameter })
															.OrderBy(pair => pair.key)
															.Select(pair => pair.value);

					return paramCollection.ToList().AsReadOnly();
				}
			}
		}

		/// <summary>
		/// Updates the type of the native.
		/// </summary>
		/// <param name="type">The data type name.</param>
		/// <param name="size">Data type's size metric.</param>
		/// <param name="precision">Data type's precision metric.</param>
		/// <param name="scale">Data type's scale metric.</param>
		/// <exception cref="ArgumentException">Size value or precision value or scale value is not provided.</exception>
		/// <returns>Updated provider specific data type definition.</returns>
		private static string UpdateNativeType(string type, int? size, int? precision, int? scale)
		{
			if (DataTypeMappings.IsVariableSizeType(type))
			{
				if (!size.HasValue)
				{
					// A sized type without a length stops the whole parameter listing for the
					// procedure, because the exception is not caught in GetParameters.
					throw new ArgumentException($"Size value was not provided for variable size type {type}");
				}

				// This produces the declaration text with a space before the parenthesis. For
				// example, varchar with size 100 gives "varchar (100)".
				return $"{type} ({DataTypeMappings.GetSize(type, size.Value)})";
			}

			if (DataTypeMappings.IsVariablePrecisionType(type))
			{
				if (!precision.HasValue)
				{
					throw new ArgumentException($"Precision value was not provided for variable precision type {type}");
				}

				var accuratePrecision = DataTypeMappings.GetPrecision(type, precision.Value);
				if (!DataTypeMappings.IsVariableScaleType(type))
				{
					// float carries a precision but no scale. For example, float with precision 53
					// gives "float (38)".
					return $"{type} ({accuratePrecision})";
				}

				if (!scale.HasValue)
				{
					throw new ArgumentException($"Scale value was not provided for variable scale type {type}");
				}

				// Precision is capped before it is used to cap the scale. For example, numeric
				// (40, 39) gives "numeric (38, 38)".
				return $"{type} ({accuratePrecision}, {DataTypeMappings.GetScale(type, accuratePrecision, scale.Value)})";
			}

			// Types that are not in the mapping table, or have no size or precision metric, are
			// returned as the bare name.
			return type;
		}

		/// <summary>
		/// Gets the parameter mode.
		/// </summary>
		/// <param name="kind">Parameter kind.</param>
		/// <returns>Parameter mode value.</returns>
		private static ParameterMode GetParameterMode(ParameterKind kind)
		{
			switch (kind)
			{
				case ParameterKind.InOut:
					return ParameterMode.InOut;
				case ParameterKind.Result:
					return ParameterMode.ResultReturn;
				default:
					// Any kind that is not InOut or Result, including plain output parameters, is
					// reported as IN.
					return ParameterMode.IN;
			}
		}

		/// <summary>
		/// Maps database type to framework data type.
		/// </summary>
		/// <param name="nativeDataType">Database type.</param>
		/// <returns>Framework type or <see cref="object"/> on unsupported type.</returns>
		private static Type MapDataType(string nativeDataType)
		{
			if (string.IsNullOrEmpty(nativeDataType))
			{
				return typeof(object);
			}

			// Unknown native types, including CLR user types, map to object instead of failing.
			return DataTypeMappings.GetMappedType(nativeDataType) ?? typeof(object);
		}

		/// <summary>
		/// Creates the parameter with given name and value.
		/// </summary>
		/// <param name="command">The command instance.</param>
		/// <param name="name">Parameter's name.</param>
		/// <param name="value">Parameter's value.</param>
		private static void CreateParameter(IDbCommand command, string name, string value)
		{
			var parameter = command.CreateParameter();
			parameter.ParameterName = name;
			// A null filter value is sent as DBNull. The system rowset procedures treat NULL as
			// "no restriction", which is how an absent schema or name lists everything.
			parameter.Value = (object)value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}

		/// <summary>
		/// Escapes the closing bracket of a bracket-delimited identifier.
		/// </summary>
		/// <param name="identifier">The identifier.</param>
		/// <returns>The escaped identifier.</returns>
		private static string EscapeIdentifier(string identifier)
		{
			// Only the closing bracket needs doubling inside a bracket-delimited name. For
			// example, "a]b" becomes "a]]b".
			return identifier == null ? null : identifier.Replace("]", "]]");
		}

		/// <summary>
		/// Gets the table type based on the table type value.
		/// </summary>
		/// <param name="value">The table type value.</param>
		/// <returns>The table type.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="value"/> is a null reference.</exception>
		private static TableType GetTableType(string value)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			// Table types are compared case-insensitively. An unrecognised type throws, which
			// fails the whole table listing.
			switch (value.ToUpperInvariant())
			{
				case "TABLE":
				case "BASE TABLE":
				// SYNONYM and ACCESS TABLE are grouped with the system tables and so are never
				// listed.
				case "USER":
					return TableType.Table;
				case "VIEW":
					return TableType.View;
				case "SYNONYM":
				case "SYSTEM TABLE":
					return TableType.SystemTable;
				case "ACCESS TABLE":
					return TableType.SystemTable;
				case "SYSTEM VIEW":
					return TableType.SystemView;
				default:
					throw new ArgumentException($"Unsupported table type {value}.");
			}
		}

		/// <summary>
		/// Gets the procedure type based on the type value.
		/// </summary>
		/// <param name="value">The procedure type value.</param>
		/// <returns>The procedure type.</returns>
		private static ProcedureType GetProcedureType(string value)
		{
			switch (value)
			{
				// The type column is fixed-width two-character text, so the codes carry a trailing
				// space. A trimmed "P" would fall through to Unknown.
				case "P ":
					return ProcedureType.Procedure;
				case "F ":
					return ProcedureType.Function;
				default:
					return ProcedureType.Unknown;
			}
		}
	
		/// <summary>
		/// Defines special enhanced types.
		/// </summary>
		private static readonly Dictionary<string, MsSqlDbType> SpecialTypes = new Dictionary<string, MsSqlDbType>
																					  {
																						  { "Microsoft.SqlServer.Types.SqlHierarchyId", MsSqlDbType.HierarchyId },
																						  { "Microsoft.SqlServer.Types.SqlGeography", MsSqlDbType.Geography },
																						  { "Microsoft.SqlServer.Types.SqlGeometry", MsSqlDbType.Geometry }
																					  };

		/// <summary>
		/// Defines the unsupported SQL Server types.
		/// </summary>
		private static readonly IEnumerable<MsSqlDbType> UnsupportedTypes = new List<MsSqlDbType>
																				{
																					MsSqlDbType.HierarchyId,
																					MsSqlDbType.Geography,
																					MsSqlDbType.Geometry
																				};

		/// <summary>
		/// SQL Server data type mappings.
		/// </summary>
		private static class DataTypeMappings
		{
			/// <summary><a href="https://msdn.microsoft.com/en-us/library/ms187752.aspx">SQL Server data type mapping</a>.</summary>
			private static readonly IEnumerable<DataTypeMapping> DataTypes = new List
				<DataTypeMapping>
						{
							// Lookups take the first entry with a matching name, so names must
							// stay unique in this table.
							new DataTypeMapping("text", typeof(string)),
							new DataTypeMapping("ntext", typeof(string)),
							new DataTypeMapping("int", typeof(int)),
							new DataTypeMapping("smallint", typeof(short)),
							new DataTypeMapping("tinyint", typeof(byte)),
							new DataTypeMapping("bigint", typeof(long)),
							new DataTypeMapping("money", typeof(decimal)),
							new DataTypeMapping("smallmoney", typeof(decimal)),
							new DataTypeMapping("bit", typeof(bool)),
							new DataTypeMapping("real", typeof(float)),
							new DataTypeMapping("datetime", typeof(DateTime)),
							new DataTypeMapping("smalldatetime", typeof(DateTime)),
							new DataTypeMapping("date", typeof(DateTime)),
							new DataTypeMapping("time", typeof(TimeSpan)),
							new DataTypeMapping("datetime2", typeof(DateTime)),
							new DataTypeMapping("datetimeoffset", typeof(DateTimeOffset)),
							new DataTypeMapping("timestamp", typeof(byte[])),
							new DataTypeMapping("image", typeof(byte[])),
							new DataTypeMapping("uniqueidentifier", typeof(Guid)),
							new DataTypeMapping("table", typeof(Table)), // Part of CLR Integration
							new DataTypeMapping("char", typeof(string), MaxCharSize),
							new DataTypeMapping("nchar", typeof(string), MaxNCharSize),
							new DataTypeMapping("varchar", typeof(string), MaxCharSize) { IsLargeType = true },
							new DataTypeMapping("nvarchar", typeof(string), MaxNCharSize) { IsLargeType = true },
							new DataTypeMapping("binary", typeof(byte[]), MaxBinarySize),
							new DataTypeMapping(
								"varbinary",
								typeof(byte[]),
								MaxBinarySize) { IsLargeType = true },
							new DataTypeMapping("float", typeof(double), MaxPrecision, false),
							new DataTypeMapping("decimal", typeof(decimal), MaxPrecision, true),
							new DataTypeMapping("numeric", typeof(decimal), MaxPrecision, true)
						};

			/// <summary>
			/// Determines whether the native data type is a variable size type.
			/// </summary>
			/// <param name="nativeDataType">Data type's name.</param>
			/// <returns><c>True</c> if data type is a variable size type.</returns>
			public static bool IsVariableSizeType(string nativeDataType)
			{
				// A type is variable-size exactly when its entry has a MaxSize. That makes the
				// fixed char, nchar and binary types size-carrying too.
				return DataTypes.Any(x => x.Name == nativeDataType && x.MaxSize.HasValue);
			}

			/// <summary>
			/// Determines whether the native data type is a variable precision type.
			/// </summary>
			/// <param name="nativeDataType">Data type's name.</param>
			/// <returns><c>True</c> if data type is a variable precision type.</returns>
			public static bool IsVariablePrecisionType(string nativeDataType)
			{
				return DataTypes.Any(x => x.Name == nativeDataType && x.MaxPrecision.HasValue);
			}

			/// <summary>
			/// Determines whether the native data type is a variable scale type.
			/// </summary>
			/// <param name="nativeDataType">Data type's name.</param>
			/// <returns><c>True</c> if data type is a variable scale type.</returns>
			public static bool IsVariableScaleType(string nativeDataType)
			{
				return DataTypes.Any(x => x.Name == nativeDataType && x.IsVarScale);
			}

			/// <summary>
			/// Gets the mapped data type.
			/// </summary>
			/// <param name="nativeDataType">Data type's name.</param>
			/// <returns>CLR equivalent data type or <c>null</c> on error.</returns>
			public static Type GetMappedType(string nativeDataType)
			{
				var mapping = DataTypes.FirstOrDefault(x => x.Name == nativeDataType);
				return mapping == null ? null : mapping.Type;
			}

			/// <summary>
			/// Gets the data type size.
			/// </summary>
			/// <param name="nativeDataType">Data type's name.</param>
			/// <param name="desiredSize">The desired size.</param>
			/// <returns>The data type size.</returns>
			/// <exception cref="ArgumentException">Data type has no size metric.</exception>
			public static string GetSize(string nativeDataType, int desiredSize)
			{
				var mapping = DataTypes.FirstOrDefault(x => x.Name == nativeDataType);
				// This repeats the check from IsVariableSizeType, so a direct call with an unsized
				// type throws instead of returning text.
				if (mapping == null || mapping.MaxSize == null)
				{
					throw new ArgumentException($"{nativeDataType} type has no size metric.");
				}

				// The size becomes "max" only for the large types (varchar, nvarchar, varbinary)
				// and only when the reported size exceeds the cap. For example, nvarchar with
				// 2147483647 gives "max", while nchar with 5000 gives "4000" because nchar is not
				// a large type.
				return mapping.IsLargeType && desiredSize > mapping.MaxSize && mapping.MaxSize.HasValue
					? "max"
					: $"{Math.Min(mapping.MaxSize.Value, desiredSize)}";
			}

			/// <summary>
			/// Gets the data type's precision size.
			/// </summary>
			/// <param name="nativeDataType">Data type's name.</param>
			/// <param name="desiredPrecision">The desired precision size.</param>
			/// <returns>The data type's precision size.</returns>
			/// <exception cref="ArgumentException">Data type has no size metric.</exception>
			public static int GetPrecision(string nativeDataType, int desiredPrecision)
			{
				var mapping = DataTypes.FirstOrDefault(x => x.Name == nativeDataType);
				if (mapping == null || mapping.MaxPrecision == null)
				{
					throw new ArgumentException($"{nativeDataType} type has no precision metric.");
				}

				// For example, decimal requested at 50 gives 38.
				return Math.Min(mapping.MaxPrecision.Value, desiredPrecision);
			}

			/// <summary>
			/// Gets the data type's scale size.
			/// </summary>
			/// <param name="nativeDataType">Data type's name.</param>
			/// <param name="precision">The precision size.</param>
			/// <param name="desiredScale">The desired scale size.</param>
			/// <returns>The data type's scale size.</returns>
			/// <exception cref="ArgumentException">Data type has no size metric.</exception>
			public static int GetScale(string nativeDataType, int precision, int desiredScale)
			{
				// Only scale-carrying types pass. Here the precision argument is the already
				// capped value.
				var mapping = DataTypes.FirstOrDefault(x => x.Name == nativeDataType && x.IsVarScale);
				if (mapping == null)
				{
					throw new ArgumentException($"{nativeDataType} type has no scale metric.");
				}

				// Scale may not exceed precision, so it is clamped to the already capped
				// precision. For example, decimal with precision 50 and scale 40 becomes precision
				// 38 and scale 38.
				return Math.Min(precision, desiredScale);
			}

			/// <summary>
			/// Defines single data type mapping.
			/// </summary>
			private class DataTypeMapping
			{
				#region Propreties

				/// <summary>
				/// Gets the data type's name.
				/// </summary>
				public string Name
				{
					get;
					private set;
				}

				/// <summary>
				/// Gets the data type.
				/// </summary>
				public Type Type
				{
					get;
					private set;
				}

				/// <summary>
				/// Gets the maximum size of the data type.
				/// </summary>
				public int? MaxSize
				{
					get;
					private set;
				}

				/// <summary>
				/// Gets the maximum precision of the data type.
				/// </summary>
				public int? MaxPrecision
				{
					get;
					private set;
				}

				/// <summary>
				/// Gets a value indicating whether data type has configurable scale.
				/// </summary>
				public bool IsVarScale
				{
					get;
					private set;
				}

				/// <summary>
				/// Gets or sets a value indicating whether data type is classified as large.
				/// </summary>
				public bool IsLargeType
				{
					get;
					set;
				}

				#endregion

				#region Constructors

				/// <summary>
				/// Initializes a new instance of the <see cref="DataTypeMapping"/> class.
				/// </summary>
				/// <param name="name">The data type's name.</param>
				/// <param name="type">The type.</param>
				public DataTypeMapping(string name, Type type)
					: this(name, type, null, null, false)
				{
				}

				/// <summary>
				/// Initializes a new instance of the <see cref="DataTypeMapping"/> class.
				/// </summary>
				/// <param name="name">The data type's name.</param>
				/// <param name="type">The type.</param>
				/// <param name="maxSize">The maximum size of the data type.</param>
				public DataTypeMapping(string name, Type type, int? maxSize)
					: this(name, type, maxSize, null, false)
				{
				}

				/// <summary>
				/// Initializes a new instance of the <see cref="DataTypeMapping"/> class.
				/// </summary>
				/// <param name="name">The data type's name.</param>
				/// <param name="type">The type.</param>
				/// <param name="maxPrecision">The maximum precision of the data type.</param>
				/// <param name="variableScale">Indicating whether data type has configurable scale.</param>
				public DataTypeMapping(string name, Type type, int? maxPrecision, bool variableScale)
					: this(name, type, null, maxPrecision, variableScale)
				{
				}

				/// <summary>
				/// Initializes a new instance of the <see cref="DataTypeMapping"/> class.
				/// </summary>
				/// <param name="name">The data type's name.</param>
				/// <param name="type">The type.</param>
				/// <param name="maxSize">The maximum size of the data type.</param>
				/// <param name="maxPrecision">The maximum precision of the data type.</param>
				/// <param name="variableScale">Indicating whether data type has configurable scale.</param>
				private DataTypeMapping(string name, Type type, int? maxSize, int? maxPrecision, bool variableScale)
				{
					// The private constructor is the only place the metric properties are set.
					// Entries give either a size or a precision, never both.
					this.Name = name;
					this.Type = type;
					this.MaxSize = maxSize;
					this.MaxPrecision = maxPrecision;
					this.IsVarScale = variableScale;
				}

				#endregion
			}
		}

		/// <summary>
		/// Foreign Key data type information.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms99965.aspx"/>
		private static class ForeignKeyInfo
		{
			/// <summary>
			/// Column name. 
			/// </summary>
			public const string Name = "FK_NAME";
			/// <summary>
			/// Single column unique key column from referenced table.
			/// </summary>
			public const string ReferencedKeyName = "PK_NAME";
			/// <summary>
			/// Schema of the table containing the foreign key being enumerated.
			/// </summary>
			public const string TargetTableSchema = "FK_TABLE_SCHEMA";
			/// <summary>
			/// Table name of the table containing the foreign key being enumerated.
			/// </summary>
			public const string TargetTableName = "FK_TABLE_NAME";
			/// <summary>
			/// Foreign key column name.
			/// </summary>
			public const string TargetColumnName = "FK_COLUMN_NAME";
			/// <summary>
			/// Schema of the table containing the primary key referenced by the foreign key being enumerated.
			/// </summary>
			public const string SourceTableSchema = "PK_TABLE_SCHEMA";
			/// <summary>
			/// Table name of the table containing the primary key referenced by the foreign key being enumerated.
			/// </summary>
			public const string SourceTableName = "PK_TABLE_NAME";
			/// <summary>
			/// Primary key column name.
			/// </summary>
			public const string SourceColumnName = "PK_COLUMN_NAME";
		}

		/// <summary>
		/// Index data type  information.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms180964.aspx"/>
		private static class IndexInfo
		{
			/// <summary>
			/// Index name. 
			/// </summary>
			public const string Name = "INDEX_NAME";
			/// <summary>
			/// True indicates a primary key.
			/// </summary>
			public const string IsPrimaryKey = "PRIMARY_KEY";
			/// <summary>
			/// True indicates a unique index.
			/// </summary>
			public const string IsUnique = "UNIQUE";
			/// <summary>
			/// Column name.
			/// </summary>
			public const string ColumnName = "COLUMN_NAME";
		}

		/// <summary>
		/// Define <see cref="Parameter"/> data type information.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms181535(v=sql.120).aspx"/>
		private static class ParameterInfo 
		{
			/// <summary>
			/// Parameter name.
			/// </summary>
			public const string Name = "PARAMETER_NAME";
			/// <summary>
			/// Parameter data type.
			/// </summary>
			public const string DataType = "TYPE_NAME";
			/// <summary>
			/// Parameter position.
			/// </summary>
			public const string Position = "ORDINAL_POSITION";
			/// <summary>
			/// Parameter kind.
			/// </summary>
			/// <seealso cref="ParameterKind" />
			public const string Kind = "PARAMETER_TYPE";
			/// <summary>
			/// Parameter nullability flag.
			/// </summary>
			public const string IsNullable = "IS_NULLABLE";
			/// <summary>
			/// Parameter has default value flag.
			/// </summary>
			public const string HasDefault = "PARAMETER_HASDEFAULT";
			/// <summary>
			/// Parameter size attribute.
			/// </summary>
			public const string Size = "CHARACTER_MAXIMUM_LENGTH";
			/// <summary>
			/// Parameter precision attribute.
			/// </summary>
			public const string Precision = "NUMERIC_PRECISION";
			/// <summary>
			/// Parameter scale attribute.
			/// </summary>
			public const string Scale = "NUMERIC_SCALE";
		}


		/// <summary>
		/// Parameter kind types.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms181535(v=sql.120).aspx"/>
		private enum ParameterKind
		{
			/// <summary>
			/// Specifies that the parameter is used as both an input and an output parameter.
			/// </summary>
			InOut = 2,
			/// <summary>
			/// Returns the result of the stored procedure.
			/// </summary>
			Result = 4
		}

		/// <summary>
		/// Procedure data type information.
		/// </summary>
		private static class ProcedureInfo
		{
			/// <summary>
			/// Procedure schema.
			/// </summary>
			public const string Schema = "Schema";
			/// <summary>
			/// Procedure name.
			/// </summary>
			public const string Name = "Name";
			/// <summary>
			/// Procedure type.
			/// </summary>
			public const string Type = "Type";
		}

		/// <summary>
		/// Procedure kind types.
		/// </summary>
		private enum ProcedureType
		{
			/// <summary>
			/// Undefined.
			/// </summary>
			Unknown,
			/// <summary>
			/// Procedure.
			/// </summary>
			Procedure,
			/// <summary>
			/// Function.
			/// </summary>
			Function
		}

		/// <summary>
		/// Define table data type information.
		/// </summary>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms507812.aspx"/>
		/// <seealso href="https://msdn.microsoft.com/en-us/library/ms178541.aspx"/>
		private static class TableInfo
		{
			/// <summary>
			/// Table schema.
			/// </summary>
			public const string Schema = "TABLE_SCHEMA";
			/// <summary>
			/// Table name.
			/// </summary>
			public const string Name = "TABLE_NAME";
			/// <summary>
			/// Table type.
			/// </summary>
			public const string Type = "TABLE_TYPE";
		}
	}
}
