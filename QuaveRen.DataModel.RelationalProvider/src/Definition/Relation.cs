using System;
using System.Collections.Generic;

namespace QuaveRen.DataModel.RelationalProvider.Definition
{
    /// <summary>
    /// A relation between two tables of a view: the source columns refer to the destination
    /// columns (many source rows to one destination row).
    /// </summary>
    public class Relation
    {
        private readonly List<Column> _sourceColumns;
        private readonly List<Column> _destinationColumns;
        private string _description = string.Empty;

        public Relation(string name, IEnumerable<Column> sourceColumns, IEnumerable<Column> destinationColumns)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            Name = name;
            _sourceColumns = new List<Column>(sourceColumns);
            _destinationColumns = new List<Column>(destinationColumns);
            if (_sourceColumns.Count == 0 || _sourceColumns.Count != _destinationColumns.Count)
            {
                throw new ArgumentException("A relation needs the same number of source and destination columns.");
            }
        }

        /// <summary>
        /// Gets the view that holds the relation; set when the relation is added to a view.
        /// </summary>
        public RelationalDataSourceView DataSourceView { get; internal set; }

        /// <summary>
        /// Gets the name of the relation in the view and in relation bindings.
        /// </summary>
        public string Name { get; internal set; }

        public string Description
        {
            get { return _description; }
            set { _description = value ?? string.Empty; }
        }

        public Table SourceTable
        {
            get { return _sourceColumns[0].Table; }
        }

        public Table DestinationTable
        {
            get { return _destinationColumns[0].Table; }
        }

        public IList<Column> SourceColumns
        {
            get { return _sourceColumns; }
        }

        public IList<Column> DestinationColumns
        {
            get { return _destinationColumns; }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A relation defined in the view only, with no foreign key behind it in the database.
    /// </summary>
    public class LogicalRelation : Relation
    {
        public LogicalRelation(string name, IEnumerable<Column> sourceColumns, IEnumerable<Column> destinationColumns)
            : base(name, sourceColumns, destinationColumns)
        {
        }
    }
}
