/*
 * Reads MySQL schema metadata through an open DbConnection and turns it into semantic-model items:
 * tables and views with their columns, indexes with their ordered columns, and foreign keys with
 * their column pairs. GetSchemaImpl takes the schema from the filter or from the connection's
 * current database and dispatches by schema type. Table lists come from filtered
 * INFORMATION_SCHEMA.TABLES queries, and columns come from zero-row SELECTs. Index columns come
 * from SHOW INDEX on each base table and are gathered into one DataTable that both the index path
 * and the foreign-key path read. MySQL gives no collection naming the index a foreign key
 * references, so that name is inferred by matching the referenced columns against each index's
 * column list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Data.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using MySql.Data.MySqlClient;
using SchemaType = QuaveRen.DataModel.SemanticModeling.Data.SchemaType;
using IDataRecord = System.Data.IDataRecord;
using IDataReader = System.Data.IDataReader;
using CommandType = System.Data.CommandType;
using CommandBehavior = System.Data.CommandBehavior;

namespace QuaveRen.DataModel.DataProviders.MySQL
{
    /// <summary>
    /// Represents a MySql data schema provider.
    /// </summary>
    public sealed class MySqlSchemaProvider : SemanticModeling.RelationalModel.SchemaProvider
    {
        #region SchemaProvider members

        /// <inheritdoc/>
        protected override IEnumerable<SchemaItem> GetSchemaImpl(DbConnection connection, SchemaType schemaType, ISchemaFilter filter)
        {
            if (null == connection)
                throw new ArgumentNullException("connection");

            // Empty strings are kept for parts the filter does not set, and Query.GetWhereClause
            // skips empty values, so they add no condition.
            string schemaName = "", schemaItemName = "";
            var extendedFilter = filter as SemanticModeling.RelationalModel.Definition.SchemaFilter;
            if (null != extendedFilter)
            {
                schemaName = extendedFilter.SchemaName;
                schemaItemName = extendedFilter.SchemaItemName;
            }
            if (string.IsNullOrEmpty(schemaName))
            {
                // With no schema in the filter, results are limited to the database the connection
                // currently uses. This stops the table query from returning rows for every schema
                // on the server.
                schemaName = connection.Database;
            }

            // Each branch calls ToList, so the deferred LINQ queries built by the index and
            // foreign-key methods run now, while the connection is in use, and the caller gets a
            // read-only list. The array slots are catalog, schema, item name and type.
            switch (schemaType)
            {
                case SchemaType.Tables:
                case SchemaType.Views:
                    // The type slot is null, so the table query applies no type filter and the
                    // rows can include both tables and views. Columns are fetched only when
                    // schemaType is Views; for Tables, each item is built with an empty column
                    // array.
                    return GetTableSchema(
                        connection, 
                        new[] { null, schemaName, schemaItemName, null },
                        schemaType == SchemaType.Views).ToList().AsReadOnly();
                case SchemaType.Indexes:
                    return GetIndexSchema(
                        connection, 
                        new[] { null, schemaName, schemaItemName, null }).ToList().AsReadOnly();
                case SchemaType.ForeignKeys:
                    return GetForeignKeySchema(
                        connection, 
                        new[] { null, schemaName, schemaItemName, null }).ToList().AsReadOnly();
                case SchemaType.UniqueKeys:
                    // Unique keys are not read for this provider, so an empty array is returned.
                    return new SchemaItem[0];
                default:
                    // Any SchemaType value not listed above fails here rather than returning an
                    // empty result.
                    throw new InvalidEnumArgumentException("schemaType", (int)schemaType, typeof(SchemaType));
            }
        }

        #endregion

        #region Implementation

        #region GetTableType

        /// <summary>
        /// Gets the type of the table given the string value of Type column in Tables[] schema collection.
        /// </summary>
        /// <param name="value">The string containing the table type.</param>
        /// <returns><see cref="TableType"/> enum value.</returns>
        private static TableType GetTableType(string value)
        {
            if (null == value)
                throw new ArgumentNullException("value");

            // Matching is case-insensitive. For example, "base table" maps to TableType.Table. An
            // empty string, which is what ToString produces for a missing value, reaches the
            // default case.
            switch (value.ToUpperInvariant())
            {
                case "TABLE":
                case "BASE TABLE":
                case "USER":
                    return TableType.Table;
                case "VIEW":
                    return TableType.View;
                case "SYSTEM TABLE":
                    return TableType.SystemTable;
                // "ACCESS TABLE" is grouped with system tables. GetTableSchema adds neither kind
                // to its result.
                case "ACCESS TABLE":
                    return TableType.SystemTable;
                case "SYSTEM VIEW":
                    return TableType.SystemView;
                default:
                    // An unknown type string throws. In GetTableSchema that exception ends the
                    // read loop, so one unrecognized row fails the whole table listing.
                    throw new ArgumentException(string.Format("Unsupported table type {0}.", value));
            }
        }

        #endregion

        #region GetTableSchema

        /// <summary>
        /// Returns the tables or view schemas.
        /// </summary>
        /// <returns>Ordered set of tables.</returns>
        private IEnumerable<SchemaItem> GetTableSchema(DbConnection connection, IList<string> restrictions, bool getColumns)
        {
            List<SchemaItem> result = new List<SchemaItem>();

            // The four Table constants line up by position with the restrictions. For example, {
            // null, "shop", "ord%", null } produces "SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE
            // TABLE_SCHEMA LIKE 'shop' AND TABLE_NAME LIKE 'ord%'".
            string query =
                Query.Build("SELECT * FROM INFORMATION_SCHEMA.TABLES",
                    new[] { Table.Catalog, Table.Schema, Table.Name, Table.Type }, 
                    restrictions);

            // All rows are buffered before any column query runs. The reader is closed at the end
            // of the using block, and only then does the loop below issue more commands on the
            // same connection, which a MySQL connection does not allow while a reader is still
            // open.
            var tables = new List<TableInfo>();
            using (IDataReader reader = Query.GetData(connection, query))
            {
                while (reader.Read())
                {
                    string sch = ToString(reader.GetValue(reader.GetOrdinal(Table.Schema)));
                    string name = ToString(reader.GetValue(reader.GetOrdinal(Table.Name)));
                    TableType tabletype = GetTableType(ToString(reader.GetValue(reader.GetOrdinal(Table.Type))));

                    tables.Add(new TableInfo
                    {
                        TableSchema = sch,
                        TableName = name, 
                        TableType = tabletype
                    });
                }
            }

            // This runs after the reader above is disposed. Items are added in the order
            // INFORMATION_SCHEMA returned the rows.
            foreach(var tableInfo in tables)
            {
                // retrieve the columns
                var columns = getColumns
                    ? GetColumnSchema(connection, tableInfo.TableSchema, tableInfo.TableName, tableInfo.TableType == TableType.Table)
                    : new Column[0];

                // create tabel/view
                switch (tableInfo.TableType)
                {
                    // Only Table and View produce items. Rows mapped to SystemTable or SystemView
                    // are read but dropped here.
                    case TableType.Table:
                        result.Add(new SemanticModeling.RelationalModel.Definition.Table(tableInfo.TableSchema, tableInfo.TableName, columns));
                        break;
                    case TableType.View:
                        result.Add(new View(tableInfo.TableSchema, tableInfo.TableName, columns));
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the schema information of the table.
        /// </summary>
        /// <param name="connection">The connection to get schema for.</param>
        /// <param name="tableSchema">The name of the table schema to use.</param>
        /// <param name="tableName">The name of the table to get data for.</param>
        /// <param name="isTable">If true, calls CommandBehavior.KeyInfo for reader.</param>
        /// <returns>List of items in a table.</returns>
        private IEnumerable<Column> GetColumnSchema(DbConnection connection, string tableSchema, string tableName, bool isTable)
        {
            try
            {
                using (var command = connection.CreateCommand())
                {
                    // LIMIT 0 returns no rows but still carries the result-set metadata. The names
                    // are wrapped in backticks, and QuoteIdentifier doubles any backtick inside
                    // them, so a name such as a`b is sent as `a``b`.
                    command.CommandText = string.Format("SELECT * FROM `{0}`.`{1}` LIMIT 0", QuoteIdentifier(tableSchema), QuoteIdentifier(tableName));
                    command.CommandType = CommandType.Text;

                    // Base tables are read with KeyInfo so the metadata also carries key
                    // information. Views use SchemaOnly, which asks only for column metadata.
                    using (var reader = command.ExecuteReader(isTable ? CommandBehavior.KeyInfo : CommandBehavior.SchemaOnly))
                    {
                        // GetSchema(reader) comes from the base SchemaProvider. Only the entries
                        // that are Column instances are kept.
                        return GetSchema(reader).OfType<Column>();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is traced with the table name and the exception, and the table gets
                // no columns. This lets the remaining tables still load when one table cannot be
                // queried.
                DiagContext.DataSourceView.TraceError("Unable to get columns for table '`{0}`.`{1}`'. {2}", tableSchema, tableName, e);
                return new Column[0];
            }
        }

        #endregion

        #region GetIndexSchema

        /// <summary>
        /// Gets the index schema.
        /// </summary>
        /// <returns>Ordered set of <see cref="SemanticModeling.RelationalModel.Definition.Index"/>.</returns>
        private IEnumerable<SchemaItem> GetIndexSchema(DbConnection connection, string[] restrictions)
        {
            // Builds "catalog.schema.index.table" from raw cell values; null becomes "". For
            // example, schema "shop", index "PRIMARY" and table "orders" give
            // ".shop.PRIMARY.orders". The table name is part of the key because an index name such
            // as PRIMARY repeats across tables. The Indexes rows are put into a dictionary under
            // this key, and ToDictionary throws if two rows produce the same key.
            Func<object, object, object, object, string> createKey = (catalog, sch, name, tableName) =>
                ToString(catalog)
                + '.' + ToString(sch)
                + '.' + ToString(name)
                + '.' + ToString(tableName);

            // INDEX_CATALOG, INDEX_SCHEMA, INDEX_NAME, TABLE_NAME
            var indexes = connection.GetSchema(Index.CollectionName, restrictions).Rows
                .Cast<DataRow>()
                .ToDictionary(
                    row => createKey(row[Index.Catalog], row[Index.Schema], row[Index.Name], row[Index.TableName]));

            // INDEX_CATALOG, INDEX_SCHEMA, INDEX_NAME, TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION, SORT_ORDER
            var indexesCols = GetIndexColumns(connection, restrictions).Rows;

            // combine index information
            var indexesInfo = new List<IndexConstraintInfo>();
            // Walks index-column rows in SHOW INDEX order. That order decides the column order of
            // each Index built below.
            foreach (DataRow row in indexesCols)
            {
                // The key is built from the index-column row with the same format as the Indexes
                // dictionary, so a column row joins to its index row.
                string key = createKey(row[IndexColumn.Catalog], row[IndexColumn.Schema], row[IndexColumn.Name], row[IndexColumn.TableName]);

                DataRow indexRow;
                // Column rows whose index has no row in the Indexes collection are dropped without
                // error.
                if (indexes.TryGetValue(key, out indexRow))
                {
                    string indexName = ToString(indexRow[Index.Name]);
                    // The UNIQUE and PRIMARY flags are read from the Indexes collection row, not
                    // from SHOW INDEX. Each column row of one index copies the same flags.
                    bool isPk = ToBoolean(indexRow[Index.IsPrimaryKey]);
                    bool isUnique = ToBoolean(indexRow[Index.IsUnique]);
                    string colName = ToString(row[IndexColumn.ColumnName]);

                    indexesInfo.Add(new IndexConstraintInfo
                    {
                        TableName = ToString(indexRow[Index.TableName]),
                        Name = indexName,
                        IsPrimary = isPk,
                        IsUnique = isUnique,
                        ColumnName = colName
                    });
                }
            }

            // Grouping is by table and index name, so same-named indexes on different tables stay
            // separate, and their flags come from the first column row.
            return indexesInfo
                .GroupBy(x => new { x.TableName, x.Name })
                .Select(x => new SemanticModeling.RelationalModel.Definition.Index(
                    string.Empty,
                    x.Key.Name,
                    x.First().IsPrimary,
                    x.First().IsUnique,
                    x.Select(y => new IndexedColumn(y.ColumnName))));
        }

        #endregion

        #region GetForeignKeySchema

        /// <summary>
        /// Gets the foreign keys schema.
        /// </summary>
        /// <returns>Ordered set of <see cref="SemanticModeling.RelationalModel.Definition.ForeignKey"/>.</returns>
        private IEnumerable<SchemaItem> GetForeignKeySchema(DbConnection connection, string[] restrictions)
        {
            // build referenced keys
            var referencedKeys = GetForeignKeyReferencedKeys(connection, restrictions);
            // Each constraint is keyed as ":schema:constraint", which is the same format
            // GetForeignKeyReferencedKeys uses. Column rows whose constraint has no inferred
            // referenced index are filtered out; this happens when the referenced table had no
            // index rows in the searched schema.
            var foreignKeys =
                from row in connection.GetSchema(MySqlSchemaProvider.ForeignKeyColumn.CollectionName, restrictions).Rows.Cast<DataRow>()
                let fullName = string.Format("{0}:{1}:{2}", "", Convert.ToString(row[MySqlSchemaProvider.ForeignKeyColumn.Schema], CultureInfo.InvariantCulture), Convert.ToString(row[MySqlSchemaProvider.ForeignKeyColumn.Name], CultureInfo.InvariantCulture))
                where referencedKeys.ContainsKey(fullName)
                let name = ToString(row[MySqlSchemaProvider.ForeignKeyColumn.Name])
                let referenced = ToString(referencedKeys[fullName])
                let parentColumnSchema = ToString(row[MySqlSchemaProvider.ForeignKeyColumn.TableSchema])
                let parentTableName = ToString(row[MySqlSchemaProvider.ForeignKeyColumn.TableName])
                let parentColumnName = ToString(row[MySqlSchemaProvider.ForeignKeyColumn.ColumnName])
                let referencedColumnSchema = ToString(row[MySqlSchemaProvider.ForeignKeyColumn.ReferencedTableSchema])
                let referencedTableName = ToString(row[MySqlSchemaProvider.ForeignKeyColumn.ReferencedTableName])
                let referencedColumnName = ToString(row[MySqlSchemaProvider.ForeignKeyColumn.ReferencedColumnName])
                select new
                {
                    // Source is the referenced (parent) column, and Target is the column in the
                    // table that declares the constraint, even though the lets name that table
                    // "parent".
                    Name = name,
                    ReferencedName = referenced,
                    Source = new ColumnReference(referencedColumnSchema, referencedTableName, referencedColumnName),
                    Target = new ColumnReference(parentColumnSchema, parentTableName, parentColumnName),
                };

            // Rows are grouped by constraint name alone. Each group becomes one ForeignKey whose
            // relations follow the order of the Foreign Key Columns rows, and its referenced index
            // name comes from the first row.
            return foreignKeys
                .Select(x => new ForeignKeyConstraint
                        {
                            Name = x.Name,
                            ReferencedName = x.ReferencedName,
                            Target = x.Target,
                            Source = x.Source,
                        })
                .ToList()
                .GroupBy(x => x.Name)
                .Select(x => new SemanticModeling.RelationalModel.Definition.ForeignKey(
                    string.Empty,
                    x.Key,
                    x.First().ReferencedName,
                    x.Select(y => new ConstraintRelation(
                        y.Source, 
                        y.Target))));
        }

        /// <summary>
        /// Get MySql foreign key reference names.
        /// </summary>
        /// <param name="connection">An open MySqlConnection object.</param>
        /// <param name="restrictionValues">Filters for returned values.</param>
        /// <returns>A dictionary of referenced name keyed by full source name.</returns>
        /// <remarks>The MySql server doesn't provide a collection for referenced FK names, so we have to work around this with matching columns.</remarks>
        private IDictionary<string, string> GetForeignKeyReferencedKeys(DbConnection connection, string[] restrictionValues)
        {
            // Result: constraint key ":schema:constraint" mapped to the name of the index on the
            // referenced table whose columns match, or to "" when none matches.
            var referencedKeys = new Dictionary<string, string>();

            // Constraint key mapped to a pair: the referenced table key ":schema:table" and the
            // referenced column names in row order.
            var fkTables = new Dictionary<string, KeyValuePair<string, IList<string>>>();
            // currently, all foreign key constraints refer to full primary key columns of a parent table.
            // so we use a IList<string> to keep the order 
            // but THIS MIGHT NOT BE SO IN THE FUTURE.
            // so if the referenced columns collections always miss a column somewhere in the chain of referential integrity,
            // we might have to change this piece of code.
            DataTable refColumns = connection.GetSchema(MySqlSchemaProvider.ForeignKeyColumn.CollectionName, restrictionValues);
            foreach (DataRow row in refColumns.Rows)
            {
                // The empty first segment yields keys such as ":shop:fk_order_customer". These
                // must stay byte-identical to the keys built in GetForeignKeySchema, or every
                // foreign key would be filtered out there.
                string constraintFullName = string.Format("{0}:{1}:{2}", "", Convert.ToString(row[MySqlSchemaProvider.ForeignKeyColumn.Schema], CultureInfo.InvariantCulture), Convert.ToString(row[MySqlSchemaProvider.ForeignKeyColumn.Name], CultureInfo.InvariantCulture));

                string parentTableFullName = string.Format("{0}:{1}:{2}", "", Convert.ToString(row[MySqlSchemaProvider.ForeignKeyColumn.ReferencedTableSchema], CultureInfo.InvariantCulture), Convert.ToString(row[MySqlSchemaProvider.ForeignKeyColumn.ReferencedTableName], CultureInfo.InvariantCulture));
                KeyValuePair<string, IList<string>> pair;
                // The first row of a constraint fixes its referenced table. Later rows only append
                // columns, so a composite key such as (a, b) becomes ["a", "b"].
                if (!fkTables.TryGetValue(constraintFullName, out pair))
                {
                    pair = new KeyValuePair<string, IList<string>>(
                        parentTableFullName,
                        new List<string>());
                    fkTables.Add(constraintFullName, pair);
                }

                pair.Value.Add(Convert.ToString(row[MySqlSchemaProvider.ForeignKeyColumn.ReferencedColumnName], CultureInfo.InvariantCulture));
            }

            IDictionary<string, IDictionary<string, IList<string>>> tables = new Dictionary<string, IDictionary<string, IList<string>>>();
            // Only the catalog and schema restrictions are passed on, so indexes of every base
            // table in the schema are read. The referenced table is usually not the one named by
            // the filter. A null restriction array stays null.
            DataTable cols = GetIndexColumns(connection, restrictionValues == null ? null : new[] { restrictionValues[0], restrictionValues[1] });
            foreach (DataRow row in cols.Rows)
            {
                // Same ":schema:table" format as parentTableFullName, so a foreign key's
                // referenced table can be looked up here.
                string fullName = string.Format("{0}:{1}:{2}", "", Convert.ToString(row[MySqlSchemaProvider.IndexColumn.Schema], CultureInfo.InvariantCulture), Convert.ToString(row[MySqlSchemaProvider.IndexColumn.TableName], CultureInfo.InvariantCulture));

                string indexName = Convert.ToString(row[MySqlSchemaProvider.IndexColumn.Name], CultureInfo.InvariantCulture);

                IDictionary<string, IList<string>> tableIndexes;
                if (!tables.TryGetValue(fullName, out tableIndexes))
                {
                    tableIndexes = new Dictionary<string, IList<string>>();

                    tables.Add(fullName, tableIndexes);
                }

                IList<string> cols2;
                // Builds table key → index name → column names in SHOW INDEX row order. A primary
                // key on (a, b) becomes "PRIMARY" → ["a", "b"].
                if (!tableIndexes.TryGetValue(indexName, out cols2))
                {
                    cols2 = new List<string>();

                    tableIndexes.Add(indexName, cols2);
                }

                cols2.Add(Convert.ToString(row[MySqlSchemaProvider.IndexColumn.ColumnName], CultureInfo.InvariantCulture));
            }

            {
                // Each constraint is matched against the indexes of its referenced table.
                foreach (var key in fkTables)
                {
                    KeyValuePair<string, IList<string>> refTable = key.Value;
                    IDictionary<string, IList<string>> tableIndexes;
                    // If the referenced table has no index rows here, for example because it lives
                    // in another schema, the constraint gets no entry and is dropped by
                    // GetForeignKeySchema.
                    if (tables.TryGetValue(refTable.Key, out tableIndexes))
                    {
                        // Stays "" when no index of the referenced table matches. The constraint
                        // is still recorded, with an empty referenced name.
                        string indexName = string.Empty;
                        foreach (var index in tableIndexes)
                        {
                            IList<string> refColumnNames = refTable.Value;
                            IList<string> indexColumnNames = index.Value;

                            // if the referenced columns have the same names in the same order, 
                            // then the index matches the FK.
                            // So the referenced index has the FK's name:
                            var matching = refColumnNames.Count == indexColumnNames.Count;
                            // An index matches only with the same count and the same names in the
                            // same order. Referenced [a, b] matches an index [a, b], but not [b,
                            // a] and not [a, b, c].
                            if (matching)
                            {
                                for (int i = 0; i < refColumnNames.Count && i < indexColumnNames.Count; ++i)
                                {
                                    if (refColumnNames[i] != indexColumnNames[i])
                                    {
                                        matching = false;
                                        break;
                                    }
                                }
                            }
                            if (matching)
                            {
                                // The first matching index in the dictionary's enumeration wins,
                                // and the search stops.
                                indexName = index.Key;
                                break;
                            }
                        }

                        // The key comes from fkTables, whose keys are unique, so Add cannot
                        // collide.
                        referencedKeys.Add(key.Key, indexName);
                    }
                }
                return referencedKeys;
            }
        }

        /// <summary>
        /// Builds the data table for IndexColumns
        /// </summary>
        /// <param name="connection">The connectio to build schema for.</param>
        /// <param name="restrictions">The filter on tables, indexes and index name</param>
        /// <returns>The data table schema that fulfills the given restriction</returns>
        private DataTable GetIndexColumns(DbConnection connection, string[] restrictions)
        {
            // The columns mirror the IndexColumns layout that GetIndexSchema and
            // GetForeignKeyReferencedKeys read, plus a SORT_ORDER column.
            DataTable schema = new DataTable("IndexColumns");
            schema.Columns.Add(IndexColumn.Catalog, typeof(string));
            schema.Columns.Add(IndexColumn.Schema, typeof(string));
            schema.Columns.Add(IndexColumn.Name, typeof(string));
            schema.Columns.Add(IndexColumn.TableName, typeof(string));
            schema.Columns.Add(IndexColumn.ColumnName, typeof(string));
            schema.Columns.Add(IndexColumn.ColumnOrdinal, typeof(int));
            schema.Columns.Add("SORT_ORDER", typeof(string));

            // The copy has at least four slots, so slot 3 can always be set. Longer arrays are
            // kept whole, but the table query uses only the first four values.
            int restrictionCount = restrictions == null ? 4 : restrictions.Length;
            string[] newRestrictions = new string[Math.Max(restrictionCount, 4)];
            if (restrictions != null)
                restrictions.CopyTo(newRestrictions, 0);
            // Slot 3 of the copy becomes the type filter, so only base tables are listed. The
            // caller's own slot 3 keeps its meaning as an index-name filter in the check below.
            newRestrictions[3] = "BASE TABLE";

            // getColumns is false, so no column queries run. The table list is fully read and its
            // reader closed before the SHOW INDEX commands start.
            IEnumerable<SchemaItem> tables = GetTableSchema(connection, newRestrictions, false);
            foreach (SemanticModeling.RelationalModel.Definition.Table table in tables.OfType<SemanticModeling.RelationalModel.Definition.Table>())
            {
                using (DbCommand command = connection.CreateCommand())
                {
                    // Runs one SHOW INDEX per base table. Each reader is disposed before the next
                    // table's command, as one connection can serve only one open reader.
                    command.CommandText = string.Format("SHOW INDEX FROM `{0}`.`{1}`", QuoteIdentifier(table.Schema), QuoteIdentifier(table.Name));
                    using (DbDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string name = GetString(reader, reader.GetOrdinal("KEY_NAME"));
                            string columnName = GetString(reader, reader.GetOrdinal("COLUMN_NAME"));

                            // A null array keeps every row. Otherwise slot 3 must equal the index
                            // name and slot 4 the column name when present and non-null. These are
                            // exact, case-sensitive comparisons, unlike the LIKE matching used for
                            // tables.
                            if (null == restrictions
                                || ((restrictions.Length < 4 || null == restrictions[3] || name == restrictions[3])
                                    && (restrictions.Length < 5 || null == restrictions[4] || columnName == restrictions[4])))
                            {
                                DataRow row = schema.NewRow();

                                // No catalog is stored. The dictionary keys built from these rows
                                // therefore start with an empty catalog segment.
                                row[IndexColumn.Catalog] = null;
                                row[IndexColumn.Schema] = table.Schema;
                                row[IndexColumn.Name] = name;
                                // The table name comes from SHOW INDEX's own TABLE column rather
                                // than from table.Name.
                                row[IndexColumn.TableName] = GetString(reader, reader.GetOrdinal("TABLE"));
                                row[IndexColumn.ColumnName] = columnName;
                                // SEQ_IN_INDEX is copied as the raw provider value into the int
                                // column.
                                row[IndexColumn.ColumnOrdinal] = reader.GetValue(reader.GetOrdinal("SEQ_IN_INDEX"));
                                // The raw COLLATION value is stored; it is null for an index that
                                // SHOW INDEX reports as unsorted.
                                row["SORT_ORDER"] = GetString(reader, reader.GetOrdinal("COLLATION")); 
                                schema.Rows.Add(row);
                            }
                        }
                    }
                }
            }


            return schema;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns null for a database NULL instead of letting IDataRecord.GetString throw on it.
        /// </summary>
        private static string GetString(IDataRecord reader, int index)
        {
            if (!reader.IsDBNull(index))
                return reader.GetString(index);
            return null;
        }

        /// <summary>
        /// Uses Convert.ToBoolean with the invariant culture. Nonzero numbers give true, and
        /// strings must read "True" or "False".
        /// </summary>
        private static bool ToBoolean(object value)
        {
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        private static string ToString(object value)
        {
            // A null reference gives "" rather than null, so the string keys built from these
            // values never contain null.
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string QuoteIdentifier(string name)
        {
            // Doubling backticks keeps a name inside its backtick quotes. A null name is passed
            // through and is formatted as empty text.
            return null == name ? name : name.Replace("`", "``");
        }

        #endregion

        #endregion

        #region Utility types

        #region class Query

        private static class Query
        {
            /// <summary>
            /// Same text as the query start passed to Build in GetTableSchema.
            /// </summary>
            public const string TablesSchema = "SELECT * FROM INFORMATION_SCHEMA.TABLES";

            /// <summary>
            /// Gets the tables or views schemas using the <paramref name="query"/>.
            /// </summary>
            /// <param name="connection">The connection to get schema for.</param>
            /// <param name="query">The query to use to retrieve the schema.</param>
            /// <returns>Reader to iterate over the result set.</returns>
            public static IDataReader GetData(DbConnection connection, string query)
            {
                // The command executes at once. The caller owns the returned reader and must
                // dispose it.
                DbCommand cmd = connection.CreateCommand();
                cmd.CommandText = query;

                return cmd.ExecuteReader();
            }
            /// <summary>
            /// Builds the where clause for a given collection of restrictions.
            /// </summary>
            /// <param name="keys">The keys like Catalog, Schema and Table name.</param>
            /// <param name="values">The vlaues for the given keys.</param>
            /// <returns>The where clause</returns>
            public static string Build(string initialQuery, IList<string> keys, IList<string> values)
            {
                StringBuilder query = new StringBuilder(initialQuery);

                string whereClause = GetWhereClause(keys, values);
                // WHERE is appended only when at least one restriction value is non-empty. With
                // none, every row of the base query is returned.
                if (!string.IsNullOrEmpty(whereClause))
                {
                    query.AppendFormat(CultureInfo.InvariantCulture, " WHERE {0}", whereClause);
                }

                return query.ToString();
            }

            /// <summary>
            /// Builds the where clause for a given collection of restrictions.
            /// </summary>
            /// <param name="keys">The keys like Catalog, Schema and Table name.</param>
            /// <param name="values">The vlaues for the given keys.</param>
            /// <returns>The where clause</returns>
            private static string GetWhereClause(IList<string> keys, IList<string> values)
            {
                // restrictions are:
                // TABLE_CATALOG, TABLE_SCHEMA, TABLE_NAME, TABLE_TYPE 
                StringBuilder where = new StringBuilder();

                // Keys and values are paired by position up to the shorter list. Null or empty
                // values are skipped, so they widen the result.
                for (int i = 0; i < keys.Count && i < values.Count; ++i)
                {
                    if (!string.IsNullOrEmpty(values[i]))
                    {
                        // Values are written as LIKE patterns, so % and _ act as wildcards.
                        // Backslashes are doubled first, then single quotes, so O'Brien becomes
                        // 'O''Brien'.
                        if (where.Length > 0)
                        {
                            where.Append(" AND ");
                        }
                        where.AppendFormat(
                            CultureInfo.InvariantCulture,
                            "{0} LIKE '{1}'",
                            keys[i], values[i].Replace("\\", "\\\\").Replace("'", "''"));
                    }
                }

                return where.ToString();
            }
        }

        #endregion

        #region struct ForeignKeyConstraint

        /// <summary>
        /// Flat row form of one foreign-key column pair before grouping by name. Source holds the
        /// referenced column, and Target holds the constrained column.
        /// </summary>
        private struct ForeignKeyConstraint
        {
            public string Name;
            public string ReferencedName;
            public ColumnReference Target;
            public ColumnReference Source;
        }

        #endregion

        /// <summary>
        /// Column names of the connection's "Foreign Key Columns" schema collection, as read by
        /// both foreign-key methods.
        /// </summary>
        private static class ForeignKeyColumn
        {
            public const string CollectionName = "Foreign Key Columns";
            public const string Catalog = "CONSTRAINT_CATALOG";
            public const string Schema = "CONSTRAINT_SCHEMA";
            public const string Name = "CONSTRAINT_NAME";
            public const string TableCatalog = "TABLE_CATALOG";
            public const string TableSchema = "TABLE_SCHEMA";
            public const string TableName = "TABLE_NAME";
            public const string ColumnName = "COLUMN_NAME";
            public const string ColumnOrdinal = "ORDINAL_POSITION";
            public const string ReferencedTableCatalog = "REFERENCED_TABLE_CATALOG";
            public const string ReferencedTableSchema = "REFERENCED_TABLE_SCHEMA";
            public const string ReferencedTableName = "REFERENCED_TABLE_NAME";
            public const string ReferencedColumnName = "REFERENCED_COLUMN_NAME";
        }

        #region Anonymouse types

        /// <summary>
        /// Column names of the "Indexes" schema collection. UNIQUE and PRIMARY are read as
        /// booleans.
        /// </summary>
        private static class Index
        {
            public const string CollectionName = "Indexes";
            public const string Catalog = "INDEX_CATALOG";
            public const string Schema = "INDEX_SCHEMA";
            public const string Name = "INDEX_NAME";
            public const string TableName = "TABLE_NAME";
            public const string IsUnique = "UNIQUE";
            public const string IsPrimaryKey = "PRIMARY";
        }

        /// <summary>
        /// Column names of the DataTable that GetIndexColumns builds and both index consumers read.
        /// </summary>
        private static class IndexColumn
        {
            public const string CollectionName = "IndexColumns";
            public const string Catalog = "INDEX_CATALOG";
            public const string Schema = "INDEX_SCHEMA";
            public const string Name = "INDEX_NAME";
            public const string TableName = "TABLE_NAME";
            public const string ColumnName = "COLUMN_NAME";
            public const string ColumnOrdinal = "ORDINAL_POSITION";
        }

        /// <summary>
        /// One entry per index column row, already joined with its index's flags and table.
        /// </summary>
        private struct IndexConstraintInfo
        {
            public string TableName;
            public string Name;
            public bool IsPrimary;
            public bool IsUnique;
            public string ColumnName;
        }

        /// <summary>
        /// Columns of INFORMATION_SCHEMA.TABLES. Catalog, Schema, Name and Type are the restriction
        /// keys, in the order of the restriction arrays.
        /// </summary>
        private static class Table
        {
            public const string CollectionName = "Tables";
            public const string Catalog = "TABLE_CATALOG";
            public const string Schema = "TABLE_SCHEMA";
            public const string Name = "TABLE_NAME";
            public const string Type = "TABLE_TYPE";

            public const string Engine = "ENGINE";
            public const string Version = "VERSION";
            public const string RowFormat = "ROW_FORMAT";
            public const string Rows = "TABLE_ROWS";
            public const string AvgRowLength = "AVG_ROW_LENGTH";
            public const string DataLength = "DATA_LENGTH";
            public const string MaxDataLength = "MAX_DATA_LENGTH";
            public const string IndexLength = "INDEX_LENGTH";
            public const string DataFree = "DATA_FREE";
            public const string AutoIncrement = "AUTO_INCREMENT";
            public const string CreateTime = "CREATE_TIME";
            public const string UpdateTime = "UPDATE_TIME";
            public const string CheckTime = "CHECK_TIME";
            public const string Collation = "TABLE_COLLATION";
            public const string CheckSum = "CHECKSUM";
            public const string CreateOptions = "CREATE_OPTIONS";
            public const string Description = "TABLE_COMMENT";
        }

        /// <summary>
        /// Buffered table row, so the table reader can be closed before per-table commands run.
        /// </summary>
        private struct TableInfo
        {
            public string TableSchema;
            public string TableName;
            public TableType TableType;
        }

        #endregion

        #endregion
    }
}
