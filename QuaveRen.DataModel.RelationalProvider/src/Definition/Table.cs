using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;

namespace QuaveRen.DataModel.RelationalProvider.Definition
{
    /// <summary>
    /// A table of a data source view: a database table or view read from a data source.
    /// </summary>
    public class Table
    {
        private readonly ColumnCollection _columns;
        private readonly Collection<Constraint> _constraints = new Collection<Constraint>();
        private readonly Dictionary<string, object> _statisticalProperties = new Dictionary<string, object>();
        private string _friendlyName;
        private string _description = string.Empty;

        public Table(string dataSource, string dbTableName, string dbSchemaName)
            : this(dataSource, dbTableName, dbSchemaName, TableType.Table)
        {
        }

        public Table(string dataSource, string dbTableName, string dbSchemaName, TableType type)
        {
            if (string.IsNullOrEmpty(dbTableName))
            {
                throw new ArgumentNullException("dbTableName");
            }

            DataSource = dataSource;
            DbTableName = dbTableName;
            DbSchemaName = dbSchemaName ?? string.Empty;
            Type = type;
            _columns = new ColumnCollection(this);
        }

        /// <summary>
        /// Gets the view that holds the table; set when the table is added to a view.
        /// </summary>
        public RelationalDataSourceView DataSourceView { get; internal set; }

        /// <summary>
        /// Gets the name of the data source of the view the table is read from.
        /// </summary>
        public string DataSource { get; private set; }

        /// <summary>
        /// Gets the name of the table in the view and in table bindings: see <see cref="Definition.DbTableName"/>.
        /// </summary>
        public string Name
        {
            get { return new DbTableName(DbSchemaName, DbTableName).ToString(); }
        }

        public string DbTableName { get; private set; }

        public string DbSchemaName { get; private set; }

        public TableType Type { get; private set; }

        /// <summary>
        /// Gets or sets the name shown to users; the database name when none is set.
        /// </summary>
        public string FriendlyName
        {
            get { return string.IsNullOrEmpty(_friendlyName) ? DbTableName : _friendlyName; }
            set { _friendlyName = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value ?? string.Empty; }
        }

        public ColumnCollection Columns
        {
            get { return _columns; }
        }

        /// <summary>
        /// Gets the keys of the table: primary, unique and foreign.
        /// </summary>
        public Collection<Constraint> Constraints
        {
            get { return _constraints; }
        }

        /// <summary>
        /// Gets the primary and unique keys of the table.
        /// </summary>
        public IEnumerable<UniqueConstraint> UniqueConstraints
        {
            get { return _constraints.OfType<UniqueConstraint>(); }
        }

        /// <summary>
        /// Gets the foreign keys of the table.
        /// </summary>
        public IEnumerable<ForeignKeyConstraint> ForeignKeyConstraints
        {
            get { return _constraints.OfType<ForeignKeyConstraint>(); }
        }

        /// <summary>
        /// Gets the statistics gathered by the data source view tools ("RowCount").
        /// </summary>
        public IDictionary<string, object> StatisticalProperties
        {
            get { return _statisticalProperties; }
        }

        /// <summary>
        /// Gets the primary key, or null.
        /// </summary>
        public UniqueConstraint PrimaryKey
        {
            get { return UniqueConstraints.FirstOrDefault(x => x.IsPrimaryKey); }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A table defined by a query over the data source.
    /// </summary>
    public class LogicalTable : Table
    {
        public LogicalTable(string dataSource, string dbTableName, string dbSchemaName, string queryText)
            : base(dataSource, dbTableName, dbSchemaName, TableType.Query)
        {
            QueryText = queryText ?? string.Empty;
        }

        /// <summary>
        /// Gets or sets the SQL text of the query.
        /// </summary>
        public string QueryText { get; set; }
    }

    /// <summary>
    /// A table whose rows come from a call of a database routine with parameters.
    /// </summary>
    public abstract class FunctionalTable : Table
    {
        private readonly List<FunctionParameter> _parameters = new List<FunctionParameter>();

        protected FunctionalTable(string dataSource, string dbTableName, string dbSchemaName, TableType type)
            : base(dataSource, dbTableName, dbSchemaName, type)
        {
        }

        public IList<FunctionParameter> Parameters
        {
            get { return _parameters; }
        }
    }

    /// <summary>
    /// A table whose rows are the result set of a stored procedure.
    /// </summary>
    public class StoredProcedureTable : FunctionalTable
    {
        public StoredProcedureTable(string dataSource, string dbTableName, string dbSchemaName)
            : base(dataSource, dbTableName, dbSchemaName, TableType.StoredProcedure)
        {
        }
    }

    /// <summary>
    /// A parameter of a functional table.
    /// </summary>
    public class FunctionParameter
    {
        public FunctionParameter(string name, Type dataType, ParameterMode mode)
        {
            Name = name;
            DataType = dataType;
            Mode = mode;
        }

        /// <summary>
        /// Gets or sets the name of the parameter type in the database.
        /// </summary>
        public string NativeType { get; set; }

        public string Name { get; private set; }

        public Type DataType { get; private set; }

        public ParameterMode Mode { get; private set; }

        /// <summary>
        /// Gets or sets the value given when no other value is passed.
        /// </summary>
        public object DefaultValue { get; set; }
    }
}
