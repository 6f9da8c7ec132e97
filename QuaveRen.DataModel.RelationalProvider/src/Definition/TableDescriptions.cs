/*
 * Turns single database objects into tables of a relational data source view: plain tables and
 * views, tables defined by a query, stored procedures, and one result column of a procedure. Each
 * unit gives its base class two things. PrepareCommand builds the command whose result is read.
 * Apply builds a new model table from the schema columns that command returns, then hands it to
 * ReplaceTable, which carries over what was set on an older table of the same name. Only plain
 * tables also read keys: primary and unique keys from the index schema, and foreign keys from the
 * generation context. ProcedureColumnDescription needs its procedure to be in the view already, or
 * Apply throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Generation;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.DataModel.RelationalProvider.Definition
{
    /// <summary>
    /// A database table: its columns, its primary and unique keys and its foreign keys.
    /// </summary>
    public class TableDescription : DataSourceViewUnitDescription
    {
        public TableDescription(string dataSource, string tableName, string schemaName, string description)
            : base(dataSource, description)
        {
            // An empty name is rejected as well as a null one, with the same exception type.
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException("tableName");
            }

            TableName = tableName;
            // A null schema becomes empty, and SameSchema treats an empty schema as matching any
            // schema.
            SchemaName = schemaName ?? string.Empty;
        }

        public string TableName { get; private set; }

        public string SchemaName { get; private set; }

        /// <summary>
        /// Gets the type of the table the unit adds.
        /// </summary>
        public virtual TableType Type
        {
            // Apply reads keys only when this returns Table, so an override such as
            // ViewDescription's skips keys.
            get { return TableType.Table; }
        }

        internal override void PrepareCommand(IDbCommand command, DataProviderFactory factory, string serverVersion, GetDataBehavior behavior)
        {
            var syntax = factory.CreateSyntaxProvider();
            command.CommandType = CommandType.Text;
            // Selects every column of the delimited, schema-qualified table; for a sample, Select
            // wraps the source in the provider's sample format, limited to SampleRowCount rows.
            command.CommandText = Select(factory, serverVersion, "*", SqlText.TableName(syntax, SchemaName, TableName), behavior);
        }

        internal override void Apply(GenerationContext context)
        {
            // A new table is built instead of editing the one in the view, so columns dropped from
            // the database disappear; ReplaceTable keeps the old table's friendly names and
            // descriptions.
            var table = new Table(DataSource, TableName, SchemaName, Type) { Description = Description };
            foreach (var schemaColumn in ReadColumns(context))
            {
                table.Columns.Add(CreateColumn(schemaColumn));
            }

            if (Type == TableType.Table)
            {
                // Views and other table types get no constraints.
                ReadKeys(context, table);
            }

            ReplaceTable(context.View, table);
        }

        private void ReadKeys(GenerationContext context, Table table)
        {
            var connection = context.GetConnection(DataSource);
            // OfType keeps only index items from the schema items returned for this schema and
            // table.
            var indexes = connection.GetDataSourceSchema(SchemaType.Indexes, new SchemaFilter(SchemaName, TableName)).OfType<Index>();
            // Primary keys are sorted first, so the primary key is added before unique indexes,
            // which may then be skipped as duplicates of it.
            foreach (var index in indexes.Where(x => x.IsPrimaryKey || x.IsUnique).OrderByDescending(x => x.IsPrimaryKey))
            {
                // Each index column is looked up by name among the columns just read; a column
                // that is not found gives null.
                var columns = index.Columns.Select(x => table.Columns.Find(x.Name)).ToList();
                // Skips indexes that have no columns or a column that was not read, and indexes
                // whose columns match, in the same order, a unique constraint the table already
                // has.
                if (columns.Count == 0 || columns.Contains(null) || table.UniqueConstraints.Any(x => x.Columns.SequenceEqual(columns)))
                {
                    continue;
                }

                // Marked primary only while table.PrimaryKey is still null, so any later
                // primary-key index is added as a plain unique constraint.
                table.Constraints.Add(new UniqueConstraint(index.Name, index.IsPrimaryKey && table.PrimaryKey == null, columns));
            }

            // These are the foreign keys of the whole data source; the pairs below match each one
            // to this table.
            foreach (var foreignKey in context.GetForeignKeys(DataSource))
            {
                // Only the column pairs from this table: a provider may put the same-named keys
                // of several tables into one.
                var pairs = foreignKey.Relations.Where(x => x.Source.TableName == TableName && SameSchema(x.Source.TableSchema, SchemaName)).ToList();
                // The key belongs to another table.
                if (pairs.Count == 0)
                {
                    continue;
                }

                var columns = pairs.Select(x => table.Columns.Find(x.Source.ColumnName)).ToList();
                // A key with any source column that was not read is dropped whole, not added in
                // part.
                if (columns.Contains(null))
                {
                    continue;
                }

                // The referenced table comes from the first pair; the other pairs supply only
                // their column names.
                var target = pairs[0].Target;
                table.Constraints.Add(new ForeignKeyConstraint(foreignKey.Name, columns,
                    new DbTableName(target.TableSchema, target.TableName), pairs.Select(x => x.Target.ColumnName)));
            }
        }

        /// <summary>
        /// Schemas match when equal or when either is not given.
        /// </summary>
        internal static bool SameSchema(string schema1, string schema2)
        {
            // Example: ("", "dbo") and ("dbo", "dbo") match, but ("dbo", "sales") does not; the
            // comparison is case-sensitive.
            return string.IsNullOrEmpty(schema1) || string.IsNullOrEmpty(schema2) || schema1 == schema2;
        }
    }

    /// <summary>
    /// A database view: its columns.
    /// </summary>
    public class ViewDescription : TableDescription
    {
        public ViewDescription(string dataSource, string tableName, string schemaName, string description)
            : base(dataSource, tableName, schemaName, description)
        {
        }

        public override TableType Type
        {
            // As a view, Apply reads its columns but no keys.
            get { return TableType.View; }
        }
    }

    /// <summary>
    /// A table defined by a query.
    /// </summary>
    public class LogicalTableDescription : DataSourceViewUnitDescription
    {
        public LogicalTableDescription(string dataSource, string tableName, string schemaName, string queryText, string description)
            : base(dataSource, description)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException("tableName");
            }

            // The query is the whole definition of the table, so it must be given.
            if (string.IsNullOrEmpty(queryText))
            {
                throw new ArgumentNullException("queryText");
            }

            TableName = tableName;
            SchemaName = schemaName ?? string.Empty;
            QueryText = queryText;
        }

        public string TableName { get; private set; }

        public string SchemaName { get; private set; }

        public string QueryText { get; private set; }

        internal override void PrepareCommand(IDbCommand command, DataProviderFactory factory, string serverVersion, GetDataBehavior behavior)
        {
            command.CommandType = CommandType.Text;
            // For a sample, the query is wrapped in parentheses as a derived table aliased q and
            // passed through Select; otherwise the query text runs as it is, and the schema read
            // uses it too.
            command.CommandText = behavior == GetDataBehavior.Sample
                ? Select(factory, serverVersion, "*", "(" + QueryText + ") " + SqlText.Delimit(factory.CreateSyntaxProvider(), "q"), behavior)
                : QueryText;
        }

        internal override void Apply(GenerationContext context)
        {
            // Logical tables get columns only; no keys are read for them.
            var table = new LogicalTable(DataSource, TableName, SchemaName, QueryText) { Description = Description };
            foreach (var schemaColumn in ReadColumns(context))
            {
                table.Columns.Add(CreateColumn(schemaColumn));
            }

            ReplaceTable(context.View, table);
        }
    }

    /// <summary>
    /// A value passed to a parameter of a stored procedure.
    /// </summary>
    public class ProcedureParameterDescription
    {
        public ProcedureParameterDescription(string name, object value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        /// <summary>
        /// May be null; PrepareCommand then sends DBNull.Value.
        /// </summary>
        public object Value { get; private set; }
    }

    /// <summary>
    /// A stored procedure whose result set is a table of the view; it is called with the given
    /// parameter values to read its columns.
    /// </summary>
    public class ProcedureDescription : DataSourceViewUnitDescription
    {
        private readonly List<ProcedureParameterDescription> _parameters;

        public ProcedureDescription(string dataSource, string tableName, string schemaName, IEnumerable<ProcedureParameterDescription> parameters)
            : base(dataSource, string.Empty)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentNullException("tableName");
            }

            TableName = tableName;
            SchemaName = schemaName ?? string.Empty;
            // Copies the given sequence, so later changes to it do not reach the unit; null means
            // no parameters.
            _parameters = new List<ProcedureParameterDescription>(parameters ?? Enumerable.Empty<ProcedureParameterDescription>());
        }

        public string TableName { get; private set; }

        public string SchemaName { get; private set; }

        public IList<ProcedureParameterDescription> Parameters
        {
            get { return _parameters; }
        }

        internal override void PrepareCommand(IDbCommand command, DataProviderFactory factory, string serverVersion, GetDataBehavior behavior)
        {
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = SqlText.TableName(factory.CreateSyntaxProvider(), SchemaName, TableName);
            foreach (var parameter in _parameters)
            {
                var dataParameter = command.CreateParameter();
                dataParameter.Name = parameter.Name;
                // Null is sent as DBNull.Value, which ADO.NET uses for SQL NULL.
                dataParameter.Value = parameter.Value ?? DBNull.Value;
                command.Parameters.Add(dataParameter);
            }
        }

        internal override void Apply(GenerationContext context)
        {
            var procedure = new StoredProcedureTable(DataSource, TableName, SchemaName);
            // Of the procedures returned for this schema and name, the first whose name equals
            // TableName exactly is used.
            var schema = context.GetConnection(DataSource).GetDataSourceSchema(SchemaType.Procedures, new SchemaFilter(SchemaName, TableName))
                .OfType<Procedure>().FirstOrDefault(x => x.Name == TableName);
            // If the database describes the procedure, its parameters are declared as the database
            // gives them, with the given values as defaults; otherwise only the given values are
            // used.
            if (schema != null && schema.Parameters != null)
            {
                // Keeps parameters whose mode has the Input bit set.
                foreach (var parameter in schema.Parameters.Where(x => (x.Mode & ParameterMode.Input) != 0))
                {
                    // A parameter that has no given value gets a null default.
                    var value = _parameters.FirstOrDefault(x => x.Name == parameter.Name);
                    procedure.Parameters.Add(new FunctionParameter(parameter.Name, parameter.DataType, parameter.Mode) { NativeType = parameter.NativeDataType, DefaultValue = value != null ? value.Value : null });
                }
            }
            else
            {
                foreach (var parameter in _parameters)
                {
                    // The type comes from the value: 5 gives Int32, while null or DBNull gives
                    // object.
                    procedure.Parameters.Add(new FunctionParameter(parameter.Name, parameter.Value != null && parameter.Value != DBNull.Value ? parameter.Value.GetType() : typeof(object), ParameterMode.Input) { DefaultValue = parameter.Value });
                }
            }

            foreach (var schemaColumn in ReadColumns(context))
            {
                // A column name that occurs more than once in the result set is added only once,
                // taken from its first occurrence.
                if (procedure.Columns.Find(schemaColumn.Name) == null)
                {
                    procedure.Columns.Add(CreateColumn(schemaColumn));
                }
            }

            ReplaceTable(context.View, procedure);
        }
    }

    /// <summary>
    /// One result column of a stored procedure of the view.
    /// </summary>
    public class ProcedureColumnDescription : ProcedureDescription
    {
        public ProcedureColumnDescription(string dataSource, StoredProcedureTable procedure, string columnName, IEnumerable<ProcedureParameterDescription> parameters)
            : base(dataSource, procedure.DbTableName, procedure.DbSchemaName, parameters)
        {
            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentNullException("columnName");
            }

            Procedure = procedure;
            ColumnName = columnName;
        }

        public StoredProcedureTable Procedure { get; private set; }

        public string ColumnName { get; private set; }

        internal override void Apply(GenerationContext context)
        {
            // Looks the procedure up by database name and schema; it must have been applied before
            // this unit.
            var procedure = context.View.Tables.Find(TableName, SchemaName) as StoredProcedureTable;
            if (procedure == null)
            {
                throw new GenerationException(string.Format("The data source view has no stored procedure '{0}'.", new DbTableName(SchemaName, TableName)));
            }

            // A column that is already there is left unchanged, so applying the unit twice adds
            // nothing.
            if (procedure.Columns.Find(ColumnName) != null)
            {
                return;
            }

            // The procedure is run for its schema, and only the named column is kept.
            var schemaColumn = ReadColumns(context).FirstOrDefault(x => x.Name == ColumnName);
            if (schemaColumn == null)
            {
                throw new GenerationException(string.Format("The stored procedure '{0}' returns no column '{1}'.", procedure.Name, ColumnName));
            }

            procedure.Columns.Add(CreateColumn(schemaColumn));
        }
    }
}
