/*
 * Presents the tables selected from a relational data source view as a fixed, read-only,
 * selectable collection. The provider is its own descriptor and updater: DescribeCollection
 * declares four string columns, DescribeItem fills them for one table, and each update method
 * throws NotSupportedException. The table list is read once in the constructor, so later changes
 * to the view are not reflected in Items.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
  sealed class TableCollectionProvider : ICollectionProvider, ICollectionDescriptor, ICollectionUpdater
  {
    private readonly List<object> _items;

    public TableCollectionProvider(RelationalDataSourceView dataSourceView)
    {
      if (dataSourceView == null) throw new ArgumentNullException("dataSourceView");

      // The tables are stored as objects so the list can be returned directly as the IList<object>
      // Items.
      _items = TablesDataSource.SelectTables(dataSourceView).Cast<object>().ToList();
    }

    #region ICollectionProvider members

    public IList<object> Items
    {
      get { return _items; }
    }

    public string Name
    {
      get { return "Tables"; }
    }

    public bool Reordable
    {
      get { return false; }
    }

    public bool IsReadOnly
    {
      get { return true; }
    }

    public bool SupportSelection
    {
      get { return true; }
    }

    public ICollectionDescriptor Descriptor
    {
      get { return this; }
    }

    public ICollectionUpdater Updater
    {
      get { return this; }
    }

    #endregion

    #region ICollectionUpdater members

    public void Add(object data)
    {
      throw new NotSupportedException();
    }

    public void Reorder(ICollection<int> reorderedIndices)
    {
      throw new NotSupportedException();
    }

    public void RemoveAt(int index)
    {
      throw new NotSupportedException();
    }

    #endregion

    #region ICollectionDescriptor members

    public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
    {
      // The column Names are the same strings DescribeItem uses as field names for each table.
      return new List<ColumnDescription>
        {
          new ColumnDescription{IsEditable = false, Name="Type", Label = SR.TableListTypeHeader, Type = typeof(string)},
          new ColumnDescription{IsEditable = false, Name="Friendly Name", Label = SR.TableListFriendNameHeader, Type = typeof(string)},
          new ColumnDescription{IsEditable = false, Name="Name", Label = SR.TableListDatabaseNameHeader, Type = typeof(string)},
          new ColumnDescription{IsEditable = false, Name = "Description", Label = SR.TableListDescriptionHeader, Type = typeof(string)}
        };
    }

    public CollectionItemDescription DescribeItem(object item)
    {
      // Items are the TableContract instances SelectTables supplies; any other object makes this
      // cast throw.
      var table = (TableContract)item;
      string binding = table.Binding;
      return new CollectionItemDescription(new List<FieldDescription>
      {
          new FieldDescription{Name = "Type", Value = ToString(table.Type)}, 
          new FieldDescription{Name = "Friendly Name", Value = table.FriendlyName},
          new FieldDescription{Name = "Name", Value = binding.FormatBinding()}, 
          new FieldDescription{Name = "Description", Value = table.Description ?? ""}, 
      })
      {
        // Restricted tables stay in the list but get the hidden class and no selection key; every
        // other table is keyed by its type name, a > and its binding.
        CssClass = table.IsRestricted ? "hidden" : null,
        SelectionKey = table.IsRestricted ? null : table.Type + ">" + binding
      };
    }

    private static string ToString(TableType value)
    {
      // Procedure is spelled out here, and every other value falls back to its enum name.
      if (value == TableType.Procedure)
        return "Procedure";
      return value.ToString();
    }

    #endregion
  }
}
