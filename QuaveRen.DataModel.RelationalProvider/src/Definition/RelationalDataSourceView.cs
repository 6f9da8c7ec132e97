using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Data;
using IDataReader = QuaveRen.DataModel.SemanticModeling.Data.IDataReader;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;

namespace QuaveRen.DataModel.RelationalProvider.Definition
{
    /// <summary>
    /// The data source view of a relational database: the tables (database tables and views,
    /// queries, stored procedures) and the relations between them that a semantic model binds to.
    /// </summary>
    public class RelationalDataSourceView : DataSourceView
    {
        /// <summary>
        /// The provider name written with a relational view; SemanticModelDefinition loads the
        /// provider by it.
        /// </summary>
        public const string ProviderTypeName = "QuaveRen.DataModel.RelationalProvider.RelationalDataSourceViewProvider, QuaveRen.DataModel.RelationalProvider";

        private readonly TableCollection _tables;
        private readonly RelationCollection _relations;

        public RelationalDataSourceView()
        {
            Provider = ProviderTypeName;
            _tables = new TableCollection(this);
            _relations = new RelationCollection(this);
        }

        /// <summary>
        /// Initializes a new instance with the tables (columns and primary keys) and relations of
        /// a data set.
        /// </summary>
        public RelationalDataSourceView(DataSet dataSet)
            : this()
        {
            if (dataSet == null)
            {
                throw new ArgumentNullException("dataSet");
            }

            foreach (DataTable dataTable in dataSet.Tables)
            {
                var table = new Table(null, dataTable.TableName, dataTable.Namespace);
                foreach (DataColumn dataColumn in dataTable.Columns)
                {
                    table.Columns.Add(new Column(dataColumn.ColumnName, dataColumn.DataType)
                    {
                        IsNullable = dataColumn.AllowDBNull,
                        IsAutoIncrement = dataColumn.AutoIncrement,
                        Size = dataColumn.MaxLength > 0 ? dataColumn.MaxLength : 0
                    });
                }

                if (dataTable.PrimaryKey.Length > 0)
                {
                    table.Constraints.Add(new UniqueConstraint(null, true, dataTable.PrimaryKey.Select(x => table.Columns.Find(x.ColumnName))));
                }

                _tables.Add(table);
            }

            foreach (DataRelation dataRelation in dataSet.Relations)
            {
                var child = _tables.Find(dataRelation.ChildTable.TableName, dataRelation.ChildTable.Namespace);
                var parent = _tables.Find(dataRelation.ParentTable.TableName, dataRelation.ParentTable.Namespace);
                _relations.Add(new Relation(dataRelation.RelationName,
                    dataRelation.ChildColumns.Select(x => child.Columns.Find(x.ColumnName)),
                    dataRelation.ParentColumns.Select(x => parent.Columns.Find(x.ColumnName))));
            }
        }

        /// <summary>
        /// Gets the tables of the view.
        /// </summary>
        public TableCollection Tables
        {
            get { return _tables; }
        }

        /// <summary>
        /// Gets the relations between the tables of the view.
        /// </summary>
        public RelationCollection Relations
        {
            get { return _relations; }
        }

        /// <summary>
        /// Reads the rows (or only the schema) of a table of the view.
        /// </summary>
        /// <param name="columns">The columns to read, or null for all columns of the table.</param>
        public IDataReader GetTableData(Table table, IEnumerable<Column> columns, GetDataBehavior behavior, int? timeout)
        {
            return DataSourceViewManager.GetTableData(this, table, columns, behavior, timeout);
        }
    }
}
