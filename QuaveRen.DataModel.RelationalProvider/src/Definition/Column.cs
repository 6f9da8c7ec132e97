using System;
using System.Collections.Generic;

namespace QuaveRen.DataModel.RelationalProvider.Definition
{
    /// <summary>
    /// A column of a data source view table.
    /// </summary>
    public class Column
    {
        private readonly Dictionary<string, object> _statisticalProperties = new Dictionary<string, object>();
        private string _friendlyName;
        private string _description = string.Empty;

        public Column(string dbColumnName, Type type)
        {
            if (string.IsNullOrEmpty(dbColumnName))
            {
                throw new ArgumentNullException("dbColumnName");
            }

            DbColumnName = dbColumnName;
            Type = type ?? typeof(object);
            IsNullable = true;
        }

        /// <summary>
        /// Gets the table of the column; set when the column is added to a table.
        /// </summary>
        public Table Table { get; internal set; }

        /// <summary>
        /// Gets the name of the column in its table and in column bindings.
        /// </summary>
        public string Name
        {
            get { return DbColumnName; }
        }

        /// <summary>
        /// Gets the name of the column in its table (the same as <see cref="Name"/>).
        /// </summary>
        public string ElementName
        {
            get { return Name; }
        }

        public string DbColumnName { get; private set; }

        /// <summary>
        /// Gets whether the column refers to a database column by name or is computed.
        /// </summary>
        public ColumnType ColumnType
        {
            get { return this is LogicalColumn ? ColumnType.Expression : ColumnType.RefName; }
        }

        /// <summary>
        /// Gets the CLR type of the column values.
        /// </summary>
        public Type Type { get; private set; }

        public string FriendlyName
        {
            get { return string.IsNullOrEmpty(_friendlyName) ? DbColumnName : _friendlyName; }
            set { _friendlyName = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value ?? string.Empty; }
        }

        public int Size { get; set; }

        public bool IsNullable { get; set; }

        public bool IsAutoIncrement { get; set; }

        public bool IsLong { get; set; }

        public int NumericPrecision { get; set; }

        public int NumericScale { get; set; }

        /// <summary>
        /// Gets the statistics gathered by the data source view tools ("Uniqueness", "Width",
        /// "Scale").
        /// </summary>
        public IDictionary<string, object> StatisticalProperties
        {
            get { return _statisticalProperties; }
        }

        public override string ToString()
        {
            return DbColumnName;
        }
    }

    /// <summary>
    /// How a column of a view gets its values.
    /// </summary>
    public enum ColumnType
    {
        /// <summary>
        /// From the database column of its name.
        /// </summary>
        RefName,

        /// <summary>
        /// From an SQL expression.
        /// </summary>
        Expression,

        /// <summary>
        /// The name the management pages use for RefName.
        /// </summary>
        Regular = RefName
    }

    /// <summary>
    /// A column computed by an SQL expression over the other columns of its table.
    /// </summary>
    public class LogicalColumn : Column
    {
        public LogicalColumn(string name, Type type, string expression)
            : base(name, type)
        {
            Expression = expression ?? string.Empty;
        }

        public string Expression { get; set; }
    }
}
