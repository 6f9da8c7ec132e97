/*
 * Lists a semantic model's entities sorted by name for a selectable grid and serves as its own
 * updater, where only removal is supported. Every read of the sorted list rebuilds it from the
 * model, so Items and RemoveAt use the same ordering. The descriptor gives each entity an icon
 * placeholder, its relational table type and its name, with the entity id as the selection key.
 * The templates carry the type in a hidden field inside a zero-sized cell and show the name as a
 * label.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.Server.Management.Resources;
using Table = QuaveRen.DataModel.RelationalProvider.Definition.Table;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal sealed class EntitiesProvider : ICollectionProvider, ICollectionUpdater
    {
        private readonly SemanticModel _model;
        
        public EntitiesProvider(SemanticModel model)
        {
            _model = model;
        }

        #region Implementation of ICollectionProvider
        
        public IList<object> Items
        {
            get
            {
                // The list is a new copy on each read, so changing it does not add entities to or
                // remove them from the model.
                return OrderedEntities.Cast<object>().ToList();
            }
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
            // Selection is supported because DescribeItem gives each row a SelectionKey built from
            // the entity id.
            get { return true; }
        }

        public ICollectionDescriptor Descriptor
        {
            get { return new EntitiesDescriptor(); }
        }

        public ICollectionUpdater Updater
        {
            // The provider is its own updater, so removals act on the same model and the same
            // ordering that Items shows.
            get { return this; }
        }

        #endregion

        #region Implementation of ICollectionUpdater

        public void Add(object data)
        {
            // Entities cannot be added or reordered from this grid; both calls throw
            // NotSupportedException.
            throw new NotSupportedException();
        }

        public void Reorder(ICollection<int> reorderedIndices)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            // The index refers to the name-sorted order, rebuilt at this moment, so it matches
            // Items only while the model is unchanged since the grid was filled.
            SemanticModelDataSource.RemoveEntity(OrderedEntities[index]);
        }

        #endregion

        private IList<Entity> OrderedEntities
        {
            // Sorting by Name gives the grid a stable order that does not depend on how the model
            // stores its entities.
            get { return _model.Entities.OrderBy(x => x.Name).ToList(); }
        }

        #region Nested classes

        private class EntitiesDescriptor : ICollectionDescriptor
        {
            #region Implementation of ICollectionDescriptor

            public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
            {
                return new List<ColumnDescription>
                           {
                               new ColumnDescription {Name = "Icon", Type = typeof (string)},
                               new ColumnDescription {Name = "Type", Type = typeof (string), Template = new TypeTemplate()},
                               new ColumnDescription {Name = "Name", Type = typeof (string), Template = new NameTemplate()}
                           };
            }

            public CollectionItemDescription DescribeItem(object item)
            {
                // The three fields must match the three column names in DescribeCollection; the
                // Icon field is left empty.
                var itemDescription = new CollectionItemDescription(new List<FieldDescription>
                                                                        {
                                                                            new FieldDescription
                                                                                {
                                                                                    Name = "Icon",
                                                                                    Value = ""
                                                                                },
                                                                            new FieldDescription
                                                                                {
                                                                                    Name = "Type",
                                                                                    Value = GetTableType((Entity)item)
                                                                                },
                                                                            new FieldDescription
                                                                                {
                                                                                    Name = "Name",
                                                                                    Value = ((BindableItem) item).Name
                                                                                },
                                                                        });
                // The entity's Id as a string identifies the row when it is selected, so renaming
                // an entity does not change its key.
                itemDescription.SelectionKey = ((Entity) item).Id.ToString();
                itemDescription.CssClass = ((Entity) item).Hidden ? "hidden" : null;

                return itemDescription;
            }

            private static TableType GetTableType(Entity entity)
            {
                // For a data source view that is not relational, or an entity whose binding
                // matches no table, the default TableType is used instead of throwing.
                var dataSource = entity.SemanticModel.DataSourceView as RelationalDataSourceView;
                if (dataSource == null)
                {
                    return default(TableType);
                }

                // The table is looked up by the entity's binding name, which ties each entity to
                // the relational table it is bound to.
                Table table = dataSource.Tables.Find(entity.Binding.Name);
                if (table == null)
                {
                    return default(TableType);
                }

                return table.Type;
            }

            #endregion
        }

        private class TypeTemplate : IFieldTemplate
        {
            #region Implementation of IFieldTemplate

            public void InstantiateIn(Control container, FieldDescription field)
            {
                // When the container is a WebControl, its width, height and padding are set to
                // zero so the type column takes no visible space.
                var webControl = container as WebControl;
                if (webControl != null)
                {
                    webControl.Width = 0;
                    webControl.Height = 0;
                    webControl.Style.Add(HtmlTextWriterStyle.Padding, 0.ToString());
                }

                // The type goes into a hidden field, so it travels with the page for client code
                // without being shown.
                container.Controls.Add(new HiddenField {Value = InputOutputProcessor.HtmlEncode(field.Value.ToString())});
            }

            #endregion
        }

        private class NameTemplate : IFieldTemplate
        {
            #region Implementation of IFieldTemplate

            public void InstantiateIn(Control container, FieldDescription field)
            {
                // The name is HTML-encoded before it is placed in the label, so characters in
                // entity names cannot alter the markup.
                container.Controls.Add(new Panel { Controls = { new Label { Text = InputOutputProcessor.HtmlEncode(field.Value.ToString()) } } });
            }

            #endregion
        }

        #endregion
    }
}
