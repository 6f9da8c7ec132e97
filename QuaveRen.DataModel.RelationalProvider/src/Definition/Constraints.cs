using System.Collections.Generic;

namespace QuaveRen.DataModel.RelationalProvider.Definition
{
    /// <summary>
    /// A key of a table over some of its columns.
    /// </summary>
    public abstract class Constraint
    {
        private readonly List<Column> _columns;

        protected Constraint(string dbConstraintName, IEnumerable<Column> columns)
        {
            DbConstraintName = dbConstraintName ?? string.Empty;
            _columns = new List<Column>(columns);
        }

        public string DbConstraintName { get; private set; }

        /// <summary>
        /// Gets the columns of the key in its own table.
        /// </summary>
        public IList<Column> Columns
        {
            get { return _columns; }
        }
    }

    /// <summary>
    /// A primary or unique key of a table.
    /// </summary>
    public class UniqueConstraint : Constraint
    {
        public UniqueConstraint(string dbConstraintName, bool isPrimaryKey, IEnumerable<Column> columns)
            : base(dbConstraintName, columns)
        {
            IsPrimaryKey = isPrimaryKey;
        }

        public bool IsPrimaryKey { get; private set; }
    }

    /// <summary>
    /// A foreign key of a table, with the key of the referenced table when that table is in the
    /// view.
    /// </summary>
    public class ForeignKeyConstraint : Constraint
    {
        public ForeignKeyConstraint(string dbConstraintName, IEnumerable<Column> columns, DbTableName referencedTable, IEnumerable<string> referencedColumns)
            : base(dbConstraintName, columns)
        {
            ReferencedTable = referencedTable;
            ReferencedColumns = new List<string>(referencedColumns);
        }

        /// <summary>
        /// Gets the name of the referenced table.
        /// </summary>
        public DbTableName ReferencedTable { get; private set; }

        /// <summary>
        /// Gets the names of the referenced columns, in the order of <see cref="Columns"/>.
        /// </summary>
        public IList<string> ReferencedColumns { get; private set; }

        /// <summary>
        /// Gets or sets the key of the referenced table the foreign key points to; null while that
        /// table is not in the view or has no such key.
        /// </summary>
        public UniqueConstraint UniqueConstraint { get; set; }
    }
}
