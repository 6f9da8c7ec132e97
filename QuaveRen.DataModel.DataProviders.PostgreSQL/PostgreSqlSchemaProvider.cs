/*
 * Reads PostgreSQL catalog metadata for tables, views, their columns, indexes and foreign keys,
 * and turns it into SchemaItem objects. GetSchemaImpl picks a branch by SchemaType, and each
 * branch asks CreateCommand for a catalog query narrowed by the optional schema and item name from
 * the filter. The branch then reads the rows and maps or groups them into Table, View, Index or
 * ForeignKey items. Column lists come from a separate zero-row SELECT per table, whose result-set
 * schema goes to the inherited GetSchema. All work runs on the caller's connection, which this
 * code never opens or closes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Data.Common;
using System.Data;
using System.ComponentModel;

using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.DataProviders.PostgreSQL
{
    using Column = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Column;
    using Index = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.Index;
    using IndexedColumn = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.IndexedColumn;
    using ForeignKey = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.ForeignKey;
    using DbConnection = System.Data.Common.DbConnection;
    using DbCommand = System.Data.Common.DbCommand;
    using IDbCommand = System.Data.IDbCommand;
    using CommandType = System.Data.CommandType;
    using CommandBehavior = System.Data.CommandBehavior;
    using SchemaType = QuaveRen.DataModel.SemanticModeling.Data.SchemaType;

    internal class PostgreSqlSchemaProvider : SchemaProvider
    {
        private static class TableInfo
        {
            /// <summary>
            /// Skips information_schema and every schema starting with "pg_" (case-insensitive).
            /// The EXISTS clause keeps only relations that have at least one column row. The query
            /// ends inside a WHERE clause so BuildQuery can append " AND ..." restrictions.
            /// </summary>
            public const string Query = @"SELECT 
												ist.table_schema AS ""Schema"",
												ist.table_name AS ""Name"",
												ist.table_type AS ""Type""
										FROM information_schema.tables ist
										WHERE LOWER(ist.table_schema) <> 'information_schema' AND SUBSTRING(LOWER(ist.table_schema) from 1 for 3) <> 'pg_' 
										AND EXISTS (SELECT * FROM information_schema.columns isc 
													WHERE isc.table_catalog = ist.table_catalog AND isc.table_schema = ist.table_schema AND isc.table_name = ist.table_name)";
            /// <summary>
            /// The :TableSchema and :TableName placeholders are bound by CreateCommand to
            /// parameters of the same names.
            /// </summary>
            public const string SchemaRestriction = "table_schema = :TableSchema";
            public const string NameRestriction = "table_name = :TableName";

            /// <summary>
            /// Column aliases from Query above, read by name in GetTableSchema.
            /// </summary>
            public const string Name = "Name";
            public const string Schema = "Schema";
            public const string Type = "Type";
        }

        private static class TableType
        {
            /// <summary>
            /// Values of information_schema table_type that GetTableSchema keeps; rows with any
            /// other type value are dropped.
            /// </summary>
            public const string Table = "BASE TABLE";
            public const string View = "VIEW";
        }

        private static class ForeignKeyInfo
        {
            public const string Name = "Name";
            public const string ReferencedKeyName = "ReferencedKeyName";
            public const string TargetTableSchema = "TargetTableSchema";
            public const string TargetTableName = "TargetTableName";
            public const string TargetColumn = "TargetColumn";
            public const string SourceTableSchema = "SourceTableSchema";
            public const string SourceTableName = "SourceTableName";
            public const string SourceColumn = "SourceColumn";

            /// <summary>
            /// One row per column of each foreign key. kcu holds the constraint's own columns and
            /// ccu holds the referenced unique key's columns, paired by ordinal_position =
            /// position_in_unique_constraint. The aliases are reversed: kcu columns are labelled
            /// Target and ccu columns Source. GetForeignKeySchema swaps them back.
            /// </summary>
            public const string Query = @"SELECT 	
												tc.constraint_name AS ""Name"", 
												ccu.constraint_name AS ""ReferencedKeyName"",
												kcu.table_schema AS ""TargetTableSchema"",
												kcu.table_name AS ""TargetTableName"",
												kcu.column_name AS ""TargetColumn"",
												ccu.table_schema AS ""SourceTableSchema"",
												ccu.table_name AS ""SourceTableName"",
												ccu.column_name AS ""SourceColumn""
										FROM information_schema.table_constraints tc
										LEFT JOIN information_schema.key_column_usage kcu
										ON tc.constraint_catalog = kcu.constraint_catalog AND tc.constraint_schema = kcu.constraint_schema AND tc.constraint_name = kcu.constraint_name
										LEFT JOIN information_schema.referential_constraints rc 
										ON tc.constraint_catalog = rc.constraint_catalog AND tc.constraint_schema = rc.constraint_schema AND tc.constraint_name = rc.constraint_name
										LEFT JOIN information_schema.key_column_usage ccu
										ON rc.unique_constraint_catalog = ccu.constraint_catalog AND rc.unique_constraint_schema = ccu.constraint_schema AND rc.unique_constraint_name = ccu.constraint_name AND ccu.ordinal_position = kcu.position_in_unique_constraint
										WHERE LOWER(tc.constraint_type) = 'foreign key'";
            /// <summary>
            /// These filter on ccu, the referenced table. A table filter therefore returns foreign
            /// keys that point at that table, not keys declared on it.
            /// </summary>
            public const string SchemaRestriction = "ccu.table_schema = :TableSchema";
            public const string TableRestriction = "ccu.table_name = :TableName";
        }

        private static class IndexInfo
        {
            /// <summary>
            /// Joins each index (pg_index) to its table and index pg_class rows, and to every table
            /// attribute whose number appears in indkey. The result is one row per indexed column.
            /// relkind 'r' limits it to ordinary tables. There is no ORDER BY, so the server
            /// decides the row order.
            /// </summary>
            public const string Query = @"SELECT 
												n.nspname AS ""SchemaName"", 
												c.relname AS ""TableName"", 
												a.attname AS ""ColumnName"",
												i.relname AS ""IndexName"", 
												x.indisunique AS ""IsUnique"",
												x.indisprimary AS ""IsPrimary""
										FROM pg_index x
										JOIN pg_class c ON c.oid = x.indrelid
										JOIN pg_class i ON i.oid = x.indexrelid
										JOIN pg_attribute a ON a.attrelid = c.oid AND a.attnum = ANY(x.indkey)
										LEFT JOIN pg_namespace n ON n.oid = c.relnamespace
										WHERE c.relkind = 'r'::""char"" AND i.relkind = 'i'::""char""
										AND LOWER(n.nspname) <> 'information_schema' AND SUBSTRING(LOWER(n.nspname) from 1 for 3) <> 'pg_'";
            public const string SchemaRestriction = "n.nspname = :TableSchema";
            public const string TableRestriction = "c.relname = :TableName";
            public const string Name = "IndexName";
            public const string IsPrimaryKey = "IsPrimary";
            public const string IsUnique = "IsUnique";
            public const string ColumnName = "ColumnName";
        }

        /// <summary>
        /// Every branch materializes its result with ToList, so catalog queries and per-table
        /// column queries all run before this method returns.
        /// </summary>
        protected override IEnumerable<SchemaItem> GetSchemaImpl(DbConnection connection, SchemaType schemaType, ISchemaFilter filter)
        {
            // A filter of any other ISchemaFilter type becomes null here, and the queries then run
            // unrestricted.
            SchemaFilter connectionFilter = filter as SchemaFilter;
            switch (schemaType)
            {
                case SchemaType.Table:
                case SchemaType.View:
                    // Columns are loaded for View (tables and views with columns); Table lists both
                    // with empty column lists.
                    return GetTableSchema(connection, connectionFilter, schemaType == SchemaType.View).ToList().AsReadOnly();
                case SchemaType.Index:
                    return GetIndexSchema(connection, connectionFilter).ToList().AsReadOnly();
                case SchemaType.ForeignKey:
                    return GetForeignKeySchema(connection, connectionFilter).ToList().AsReadOnly();
                case SchemaType.Unknown:
                    // Unknown yields an empty sequence. Values outside the enum reach the default
                    // branch and throw.
                    return new SchemaItem[] { };
                default:
                    throw new InvalidEnumArgumentException("schemaType", (int)schemaType, typeof(SchemaType));
            }
        }

        private IEnumerable<SchemaItem> GetTableSchema(DbConnection connection, SchemaFilter filter, bool withColumns)
        {
            using (DbCommand command = CreateCommand(connection, filter, TableInfo.Query, TableInfo.SchemaRestriction, TableInfo.NameRestriction))
            using (DbDataReader reader = command.ExecuteReader())
            {
                // Lazy over the open reader; nothing is read until the ToList below.
                var tableRows = from record in reader.ReadAll()
                                let type = record.GetString(TableInfo.Type)
                                where type == TableType.Table || type == TableType.View
                                let schemaName = record.GetString(TableInfo.Schema)
                                let tableName = record.GetString(TableInfo.Name)
                                select new { type, schemaName, tableName };

                // Buffers all rows while the reader is still open. The Select chain that is
                // returned runs only when the caller enumerates it, after this using block has
                // disposed the reader. Each GetColumns call therefore opens its own reader on the
                // same connection with no other reader still active.
                var rows = tableRows.ToList();
                // Only tables pass isTable = true, so only they are read with KeyInfo. When
                // withColumns is false, each item gets an empty array and no per-table query runs.
                return rows
                            .Select(row => new { row, columns = withColumns ? GetColumns(connection, row.schemaName, row.tableName, row.type == TableType.Table) : new Column[0] })
                            .Select(c =>
                                    c.row.type == TableType.Table ?
                                        (SchemaItem)new Table(c.row.schemaName, c.row.tableName, c.columns) :
                                        new View(c.row.schemaName, c.row.tableName, c.columns));
            }
        }

        /// <summary>
        /// Finds the columns from the result-set metadata of a query that returns no rows. It drops
        /// any column whose type IsUnsupportedColumnType rejects. Any exception thrown inside the
        /// try is traced and becomes an empty list, so one unreadable table does not stop the
        /// others.
        /// </summary>
        private IEnumerable<Column> GetColumns(DbConnection connection, string tableSchema, string tableName, bool isTable)
        {
            try
            {
                using (var query = connection.CreateCommand())
                {
                    // Doubles embedded quotes inside the quoted identifiers. For example, schema
                    // public and table my"tab produce SELECT * FROM "public"."my""tab" LIMIT 0. A
                    // null name becomes an empty identifier.
                    query.CommandText = string.Format(@"SELECT * FROM ""{0}"".""{1}"" LIMIT 0", (tableSchema ?? "").Replace("\"", "\"\""), (tableName ?? "").Replace("\"", "\"\""));
                    query.CommandType = CommandType.Text;
                    // KeyInfo asks the provider to include key and base-column details in the
                    // schema; views only need column shape, so SchemaOnly is used.
                    using (var reader = isTable ? query.ExecuteReader(CommandBehavior.KeyInfo) : query.ExecuteReader(CommandBehavior.SchemaOnly))
                    {
                        return GetSchema(reader).OfType<Column>().Where(c => !IsUnsupportedColumnType(c.DataType));
                    }
                }
            }
            catch (Exception ex)
            {
                DiagContext.DataSourceView.TraceError("Unable to get columns for table '\"{0}\".\"{1}\"'. {2}", tableSchema, tableName, ex);
                return new Column[] { };
            }
        }

        private static IEnumerable<SchemaItem> GetForeignKeySchema(DbConnection connection, SchemaFilter filter)
        {
            using (DbCommand command = CreateCommand(connection, filter, ForeignKeyInfo.Query, ForeignKeyInfo.SchemaRestriction, ForeignKeyInfo.TableRestriction))
            using (DbDataReader reader = command.ExecuteReader())
            {
                // Each row becomes one column pair. Source is built from the Target* aliases (the
                // constraining table's kcu column) and Target from the Source* aliases (the
                // referenced ccu column).
                var foreignKeys = (from row in reader.ReadAll()
                                   let name = (string)row["Name"]
                                   let referencedKeyName = (string)row["ReferencedKeyName"]
                                   let targetTableSchema = (string)row[ForeignKeyInfo.TargetTableSchema]
                                   let targetTableName = (string)row[ForeignKeyInfo.TargetTableName]
                                   let targetColumn = (string)row[ForeignKeyInfo.TargetColumn]
                                   let sourceTableSchema = (string)row[ForeignKeyInfo.SourceTableSchema]
                                   let sourceTableName = (string)row["SourceTableName"]
                                   let sourceColumn = (string)row[ForeignKeyInfo.SourceColumn]
                                   select new
                                   {
                                       Name = name,
                                       ReferencedKeyName = referencedKeyName,
                                       Source = new ColumnReference(targetTableSchema, targetTableName, targetColumn),
                                       Target = new ColumnReference(sourceTableSchema, sourceTableName, sourceColumn)
                                   }).ToList();
                // Groups rows by constraint name, so a two-column key yields one ForeignKey with
                // two ConstraintRelations. ReferencedKeyName is taken from the group's first row.
                // The list above is already buffered, so this deferred query is still valid after
                // the reader is disposed.
                return from x in foreignKeys
                       group x by x.Name into g
                       select (SchemaItem)new ForeignKey("", g.Key,
                            g.First().ReferencedKeyName,
                            g.Select(y => new ConstraintRelation(y.Source, y.Target)));
            }
        }

        private static IEnumerable<SchemaItem> GetIndexSchema(DbConnection connection, SchemaFilter filter)
        {
            using (DbCommand command = CreateCommand(connection, filter, IndexInfo.Query, IndexInfo.SchemaRestriction, IndexInfo.TableRestriction))
            using (DbDataReader reader = command.ExecuteReader())
            {
                // One record per indexed column. The TableName column from the query is not read
                // here.
                var rows = from record in reader.ReadAll()
                           let indexName = record.GetString(IndexInfo.Name)
                           let isPrimaryKey = record.GetBoolean(IndexInfo.IsPrimaryKey)
                           let isUnique = record.GetBoolean(IndexInfo.IsUnique)
                           let columnName = record.GetString(IndexInfo.ColumnName)
                           let schemaName = record.GetString("SchemaName")
                           select new { schemaName, name = indexName, isPrimaryKey, isUnique, columnName };
                // Rows with the same schema and index name form one index. The unique and primary
                // flags come from the index itself, so the first row's values stand for the whole
                // group.
                var indexed = (from row in rows
                               group row by new { row.schemaName, row.name } into g
                               let first = g.First()
                               select new { g, first });

                // ToList here is required because rows and indexed read lazily from the reader.
                // They must be enumerated before the using block disposes it.
                return indexed
                            .Select(c => (SchemaItem)new Index("", c.g.Key.name, c.first.isPrimaryKey, c.first.isUnique, c.g.Select(y => new IndexedColumn(y.columnName))))
                            .ToList()
                            .AsReadOnly();
            }
        }

        /// <summary>
        /// Returns true for types the model does not take. A null type is rejected, and byte[],
        /// Guid and TimeSpan are accepted. Anything else is rejected only when its TypeCode is
        /// Object. For example, string (TypeCode.String) and int are kept, while DateTimeOffset or
        /// an int[] (TypeCode.Object) are dropped.
        /// </summary>
        private static bool IsUnsupportedColumnType(Type columnType)
        {
            if (columnType == null)
            {
                return true;
            }
            if (columnType == typeof(Byte[]) || columnType == typeof(Guid) || columnType == typeof(TimeSpan))
            {
                return false;
            }
            return Type.GetTypeCode(columnType) == TypeCode.Object;
        }

        private static void CreateParameter(IDbCommand command, string name, string value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            // A null value is bound as DBNull.Value. The calls in CreateCommand only ever pass
            // non-empty strings.
            parameter.Value = value == null ? DBNull.Value : (object)value;

            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Appends each restriction as " AND restriction". The query must already end inside a
        /// WHERE clause; all three catalog queries do. With no restrictions, the query comes back
        /// unchanged.
        /// </summary>
        private static string BuildQuery(string query, params string[] restrictions)
        {
            StringBuilder sb = new StringBuilder(query);
            foreach (var restriction in restrictions)
            {
                sb.Append(" AND ");
                sb.Append(restriction);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a text command from the filter. Null or empty names count as absent, and only the
        /// restrictions for present names are appended. For example, SchemaName "public" with an
        /// empty SchemaItemName gives query + " AND table_schema = :TableSchema" plus one
        /// TableSchema parameter.
        /// </summary>
        private static DbCommand CreateCommand(DbConnection connection, SchemaFilter filter, string query,
            string schemaRestriction, string nameRestriction)
        {
            var tableSchema = filter != null ? filter.SchemaName : null;
            var tableName = filter != null ? filter.SchemaItemName : null;

            var command = connection.CreateCommand();
            // The parameter names match the :TableName and :TableSchema placeholders in the
            // restriction strings, so a restriction and its parameter are always added together.
            if (!String.IsNullOrEmpty(tableSchema) && !string.IsNullOrEmpty(tableName))
            {
                command.CommandText = BuildQuery(query, schemaRestriction, nameRestriction);
                CreateParameter(command, "TableName", tableName);
                CreateParameter(command, "TableSchema", tableSchema);
            }
            else if (!String.IsNullOrEmpty(tableSchema))
            {
                command.CommandText = BuildQuery(query, schemaRestriction);
                CreateParameter(command, "TableSchema", tableSchema);
            }
            else if (!String.IsNullOrEmpty(tableName))
            {
                command.CommandText = BuildQuery(query, nameRestriction);
                CreateParameter(command, "TableName", tableName);
            }
            else
            {
                command.CommandText = query;
            }
            command.CommandType = CommandType.Text;
            return command;
        }
    }
}
