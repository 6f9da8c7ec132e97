/*
 * Shows the semantic model's entities as a selectable list, sorted by name, named "entitylist" for
 * a collection control. Each row has an empty icon cell, the entity's table type kept in a hidden
 * field, and its HTML-encoded name. Removal is the only edit supported: Add and Reorder throw
 * NotSupportedException, and RemoveAt maps the displayed index back to an entity through the same
 * name ordering. The nested descriptor defines the three columns and the values for each row, and
 * the two templates render the Type and Name cells.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using Panel = System.Web.UI.WebControls.Panel;
using Label = System.Web.UI.WebControls.Label;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
  internal sealed class EntitiesProvider : ICollectionProvider, ICollectionUpdater
  {
    private readonly DataModel.SemanticModeling.Definition.SemanticModel _model;

    public EntitiesProvider(DataModel.SemanticModeling.Definition.SemanticModel model)
    {
      _model = model;
    }

    #region ICollectionProvider

    /// <summary>
    /// The list is sorted again on every read, so displayed positions match the indices that
    /// RemoveAt uses, as long as the entities do not change between the two calls.
    /// </summary>
    public IList<object> Items
    {
      get { return OrderedEntities.Cast<object>().ToList(); }
    }

    public string Name
    {
      get { return "entitylist"; }
    }

    public bool Reordable
    {
      get { return false; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    public bool SupportSelection
    {
      get { return true; }
    }
    #endregion

    public ICollectionDescriptor Descriptor
    {
      get { return new EntitiesDescriptor(); }
    }

    public ICollectionUpdater Updater
    {
      get { return this; }
    }

    public void Add(object data)
    {
      throw new System.NotSupportedException();
    }

    public void Reorder(ICollection<int> reorderedIndices)
    {
      throw new System.NotSupportedException();
    }

    public void RemoveAt(int index)
    {
      // The index refers to the name-sorted list, not to _model.Entities. For example, with
      // entities [B, A], index 0 removes A. OrderBy is stable, so entities with equal names keep
      // their model order.
      SemanticModelDataSource.RemoveEntity(OrderedEntities[index]);
    }

    private IList<Entity> OrderedEntities
    {
      get { return _model.Entities.OrderBy(x => x.Name).ToList(); }
    }

    private class EntitiesDescriptor : ICollectionDescriptor
    {
      public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
      {
        return new List<ColumnDescription>
        {
          new ColumnDescription {Name = "Icon", Type = typeof(string)},
          new ColumnDescription {Name = "Type", Type = typeof(string), Template = new TypeTemplate()},
          new ColumnDescription {Name = "Name", Type = typeof(string), Template = new NameTemplate()}
        };
      }

      public CollectionItemDescription DescribeItem(object item)
      {
        return new CollectionItemDescription(new List<FieldDescription>
        {
          new FieldDescription {Name = "Icon", Value = ""},
          new FieldDescription {Name = "Type", Value = GetTableType((Entity) item)},
          new FieldDescription {Name = "Name", Value = ((Entity) item).Name}
        })
        {
          // The entity Id serves as the selection key, and hidden entities get the "hidden" CSS
          // class on their row.
          SelectionKey = ((Entity) item).Id.ToString()
          , CssClass = ((Entity) item).Hidden ? "hidden" : null
        };
      }

      /// <summary>
      /// Returns Unknown when the data source view is not relational or when no table matches the
      /// entity's binding name.
      /// </summary>
      private static TableType GetTableType(Entity entity)
      {
        var dataSourceView = entity.SemanticModel.DataSourceView as RelationalDataSourceView;

        if (dataSourceView == null)
          return TableType.Unknown;

        var table = dataSourceView.Tables.Find(entity.Binding.Name);

        return table != null ? table.Type : TableType.Unknown;
      }
    }

    /// <summary>
    /// When the container is a WebControl, it is shrunk to zero size with no padding. The encoded
    /// type value is then placed in a hidden field, so it stays in the row without being displayed.
    /// </summary>
    private class TypeTemplate : IFieldTemplate
    {
      public void InstantiateIn(Control container, FieldDescription field)
      {
        var webControl = container as WebControl;

        if (webControl != null)
        {
          webControl.Width = Unit.Pixel(0);
          webControl.Height = Unit.Pixel(0);
          webControl.Style.Add(HtmlTextWriterStyle.Padding, 0.ToString());
        }

        container.Controls.Add(
          new HiddenField {Value = InputOutputProcessor.HtmlEncode(field.Value.ToString())});
      }
    }

    private class NameTemplate : IFieldTemplate
    {
      public void InstantiateIn(Control container, FieldDescription field)
      {
        // The name is HTML-encoded before being placed in the label.
        container.Controls.Add(new Panel
        {
          Controls = {new Label {Text = InputOutputProcessor.HtmlEncode(field.Value.ToString())}}
        });
      }
    }
  }
}
