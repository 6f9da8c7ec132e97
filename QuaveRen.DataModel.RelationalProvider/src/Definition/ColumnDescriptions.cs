/*
 * Describes single units of a data source view: a column, plain or computed from an expression,
 * and a relation, backed by a foreign key or defined in the view only. A column description can
 * build a text command that selects its one column from its table, using the base class's Select
 * and GetSource helpers. Applying a description to a generation context changes the view being
 * generated. A column is added with facets read from the schema its query returns. A relation is
 * rebuilt from view columns found by table and column name. The logical subclasses override only
 * the select text or the type of object they create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.RelationalProvider.Generation;
using QuaveRen.DataModel.SemanticModeling.Data;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.RelationalModel;

namespace QuaveRen.DataModel.RelationalProvider.Definition
{
    /// <summary>
    /// A database column of a table of the view.
    /// </summary>
    public class ColumnDescription : DataSourceViewUnitDescription
    {
        public ColumnDescription(string dataSource, Table table, string columnName, string description)
            : base(dataSource, description)
        {
            // Both checks happen after the base constructor has stored the data source and
            // description; an empty column name is rejected the same way as null.
            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            if (string.IsNullOrEmpty(columnName))
            {
                throw new ArgumentNullException("columnName");
            }

            Table = table;
            ColumnName = columnName;
        }

        /// <summary>
        /// Gets the table the column belongs to.
        /// </summary>
        public Table Table { get; private set; }

        public string ColumnName { get; private set; }

        /// <summary>
        /// Gets the select-list text of the column.
        /// </summary>
        internal virtual string GetColumnText(SyntaxProvider syntax)
        {
            // A plain column is selected by its delimited name alone; LogicalColumnDescription
            // overrides this to select an expression under that name.
            return SqlText.Delimit(syntax, ColumnName);
        }

        internal override void PrepareCommand(IDbCommand command, DataProviderFactory factory, string serverVersion, GetDataBehavior behavior)
        {
            var syntax = factory.CreateSyntaxProvider();
            command.CommandType = CommandType.Text;
            // The table is given the alias "t" in the source part, and behavior is passed on so
            // Select can shape the whole statement.
            command.CommandText = Select(factory, serverVersion, GetColumnText(syntax), GetSource(syntax, Table, "t"), behavior);
        }

        internal override void Apply(GenerationContext context)
        {
            // The table is looked up by name in the view being generated rather than used as
            // given, so a description works against any view holding a table of that name.
            var table = context.View.Tables.Find(Table.Name);
            if (table == null)
            {
                throw new GenerationException(string.Format("The data source view has no table '{0}'.", Table.Name));
            }

            // An existing column is left untouched, so applying the same description twice adds
            // the column once and keeps its current facets and description.
            if (table.Columns.Find(ColumnName) != null)
            {
                return;
            }

            // Only the first schema column read is used; if none comes back, generation stops with
            // an error instead of adding a column without a type.
            var schemaColumn = ReadColumns(context).FirstOrDefault();
            if (schemaColumn == null)
            {
                throw new GenerationException(string.Format("The table '{0}' returns no column '{1}'.", table.Name, ColumnName));
            }

            var column = CreateColumn(schemaColumn);
            // The description is set after CreateColumn so both column kinds receive it the same
            // way.
            column.Description = Description;
            table.Columns.Add(column);
        }

        internal virtual Column CreateColumn(SemanticModeling.RelationalModel.Definition.Column schemaColumn)
        {
            // The data type comes from the schema column, and CopyFacets carries its remaining
            // facets onto the new column.
            return CopyFacets(new Column(ColumnName, schemaColumn.DataType), schemaColumn);
        }
    }

    /// <summary>
    /// A column computed by an SQL expression over the columns of its table.
    /// </summary>
    public class LogicalColumnDescription : ColumnDescription
    {
        public LogicalColumnDescription(string dataSource, Table table, string columnName, string expression, string description)
            : base(dataSource, table, columnName, description)
        {
            if (string.IsNullOrEmpty(expression))
            {
                throw new ArgumentNullException("expression");
            }

            Expression = expression;
        }

        public string Expression { get; private set; }

        internal override string GetColumnText(SyntaxProvider syntax)
        {
            // For expression "Price * Qty" and column "Total" this yields "(Price * Qty) AS "
            // followed by the delimited name; the parentheses keep the expression whole in the
            // select list.
            return "(" + Expression + ") AS " + SqlText.Delimit(syntax, ColumnName);
        }

        internal override Column CreateColumn(SemanticModeling.RelationalModel.Definition.Column schemaColumn)
        {
            return CopyFacets(new LogicalColumn(ColumnName, schemaColumn.DataType, Expression), schemaColumn);
        }
    }

    /// <summary>
    /// A relation between columns of two tables of the view; the source columns refer to the
    /// target columns.
    /// </summary>
    public class RelationDescription : DataSourceViewUnitDescription
    {
        private readonly List<Column> _sourceColumns;
        private readonly List<Column> _targetColumns;

        public RelationDescription(string dataSource, IEnumerable<Column> sourceColumns, IEnumerable<Column> targetColumns, string name, string description)
            : base(dataSource, description)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            // The sequences are copied into new lists, so later changes to the caller's
            // collections do not reach the description; a null sequence throws here.
            _sourceColumns = new List<Column>(sourceColumns);
            _targetColumns = new List<Column>(targetColumns);
            Name = name;
        }

        public IList<Column> SourceColumns
        {
            get { return _sourceColumns; }
        }

        public IList<Column> TargetColumns
        {
            get { return _targetColumns; }
        }

        public string Name { get; private set; }

        internal override void PrepareCommand(IDbCommand command, DataProviderFactory factory, string serverVersion, GetDataBehavior behavior)
        {
            throw new NotSupportedException("A relation has no data of its own.");
        }

        internal override void Apply(GenerationContext context)
        {
            // Both sides are resolved before the view is touched, so a missing column throws and
            // leaves the existing relations unchanged.
            var sources = Resolve(context.View, _sourceColumns);
            var targets = Resolve(context.View, _targetColumns);
            // A relation with the same name is removed first because RelationCollection rejects
            // duplicate names; applying therefore replaces rather than adds.
            var existing = context.View.Relations.Find(Name);
            if (existing != null)
            {
                context.View.Relations.Remove(existing);
            }

            // Relation's constructor throws when a side is empty or the two sides differ in
            // length.
            var relation = CreateRelation(Name, sources, targets);
            relation.Description = Description;
            context.View.Relations.Add(relation);
        }

        internal virtual Relation CreateRelation(string name, IEnumerable<Column> sources, IEnumerable<Column> targets)
        {
            return new Relation(name, sources, targets);
        }

        /// <summary>
        /// Finds the given columns in the view by table and column name.
        /// </summary>
        private static List<Column> Resolve(RelationalDataSourceView view, IEnumerable<Column> columns)
        {
            // ToList runs the lookups right away, so any error surfaces inside Apply rather than
            // later when the list is read.
            return columns.Select(x =>
            {
                // A column with no table, or whose table is not in the view, resolves to null and
                // fails below; the message names "table.column" when the table is known.
                var table = x.Table == null ? null : view.Tables.Find(x.Table.Name);
                var column = table == null ? null : table.Columns.Find(x.Name);
                if (column == null)
                {
                    throw new GenerationException(string.Format("The data source view has no column '{0}'.", x.Table == null ? x.Name : x.Table.Name + "." + x.Name));
                }

                return column;
            }).ToList();
        }
    }

    /// <summary>
    /// A relation of the view only, with no foreign key in the database.
    /// </summary>
    public class LogicalRelationDescription : RelationDescription
    {
        public LogicalRelationDescription(string dataSource, string builderName, IEnumerable<Column> sourceColumns, IEnumerable<Column> targetColumns, string name, string description)
            : base(dataSource, sourceColumns, targetColumns, name, description)
        {
            // The builder name is stored as given, null included; it plays no part in how the
            // relation is created.
            BuilderName = builderName;
        }

        /// <summary>
        /// Gets the name of the tool that defined the relation.
        /// </summary>
        public string BuilderName { get; private set; }

        internal override Relation CreateRelation(string name, IEnumerable<Column> sources, IEnumerable<Column> targets)
        {
            return new LogicalRelation(name, sources, targets);
        }
    }
}
