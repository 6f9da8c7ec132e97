using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace QuaveRen.DataModel.RelationalProvider.Definition
{
    /// <summary>
    /// The tables of a view; names are unique.
    /// </summary>
    public class TableCollection : Collection<Table>
    {
        private readonly RelationalDataSourceView _dataSourceView;

        internal TableCollection(RelationalDataSourceView dataSourceView)
        {
            _dataSourceView = dataSourceView;
        }

        /// <summary>
        /// Finds a table by its name in the view (its binding name), or returns null.
        /// </summary>
        public Table Find(string name)
        {
            return this.FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Finds a table by its database name; a null schema matches an empty one.
        /// </summary>
        public Table Find(string dbTableName, string dbSchemaName)
        {
            return Find(new DbTableName(dbSchemaName, dbTableName).ToString());
        }

        protected override void InsertItem(int index, Table item)
        {
            Check(item, -1);
            item.DataSourceView = _dataSourceView;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, Table item)
        {
            Check(item, index);
            this[index].DataSourceView = null;
            item.DataSourceView = _dataSourceView;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].DataSourceView = null;
            base.RemoveItem(index);
        }

        private void Check(Table item, int index)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            var existing = Find(item.Name);
            if (existing != null && IndexOf(existing) != index)
            {
                throw new ArgumentException(string.Format("The data source view already has a table '{0}'.", item.Name));
            }
        }
    }

    /// <summary>
    /// The columns of a table; names are unique.
    /// </summary>
    public class ColumnCollection : Collection<Column>
    {
        private readonly Table _table;

        internal ColumnCollection(Table table)
        {
            _table = table;
        }

        /// <summary>
        /// Finds a column by its name, or returns null.
        /// </summary>
        public Column Find(string name)
        {
            return this.FirstOrDefault(x => x.Name == name);
        }

        protected override void InsertItem(int index, Column item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            if (Find(item.Name) != null)
            {
                throw new ArgumentException(string.Format("The table '{0}' already has a column '{1}'.", _table.Name, item.Name));
            }

            item.Table = _table;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, Column item)
        {
            this[index].Table = null;
            item.Table = _table;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Table = null;
            base.RemoveItem(index);
        }
    }

    /// <summary>
    /// The relations of a view; names are unique.
    /// </summary>
    public class RelationCollection : Collection<Relation>
    {
        private readonly RelationalDataSourceView _dataSourceView;

        internal RelationCollection(RelationalDataSourceView dataSourceView)
        {
            _dataSourceView = dataSourceView;
        }

        /// <summary>
        /// Finds a relation by its name, or returns null.
        /// </summary>
        public Relation Find(string name)
        {
            return this.FirstOrDefault(x => x.Name == name);
        }

        /// <summary>
        /// Finds the relations that have the table at either end.
        /// </summary>
        public IEnumerable<Relation> Find(Table table)
        {
            return this.Where(x => x.SourceTable == table || x.DestinationTable == table).ToList();
        }

        /// <summary>
        /// Returns the name itself when no relation has it yet, else the name with the first free
        /// number appended ("FK_Orders_1").
        /// </summary>
        public string GetUniqueName(string name)
        {
            if (Find(name) == null)
            {
                return name;
            }

            int i = 1;
            while (Find(name + "_" + i) != null)
            {
                i++;
            }

            return name + "_" + i;
        }

        protected override void InsertItem(int index, Relation item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            if (Find(item.Name) != null)
            {
                throw new ArgumentException(string.Format("The data source view already has a relation '{0}'.", item.Name));
            }

            item.DataSourceView = _dataSourceView;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, Relation item)
        {
            this[index].DataSourceView = null;
            item.DataSourceView = _dataSourceView;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].DataSourceView = null;
            base.RemoveItem(index);
        }
    }
}
