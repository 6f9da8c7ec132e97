/*
 * Presents an entity's roles as a selectable list named rolelist, sorted by name, for the model
 * editor's collection control. Items and RemoveAt both go through OrderedRoles, which sorts afresh
 * on each read, so an index from the displayed list maps to the same role when removing.
 * RolesDescriptor defines an empty Icon column and a Name column rendered by FieldTemplate. It
 * keys each row by role id and marks hidden roles with a CSS class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    sealed class RolesProvider : ICollectionProvider, ICollectionUpdater
    {
        private readonly Entity _entity;
        private readonly bool _isReadOnly;

        /// <summary>
        /// Defaults to an editable list.
        /// </summary>
        public RolesProvider(Entity entity)
            : this(entity, false)
        {
        }

        public RolesProvider(Entity entity, bool isReadonly)
        {
            _entity = entity;
            _isReadOnly = isReadonly;
        }

        public IList<object> Items
        {
            get
            {
                // Without an entity the list is empty instead of failing on _entity.Roles.
                if (_entity == null)
                {
                    return new object[0];
                }

                return OrderedRoles.Cast<object>().ToList();
            }
        }

        public string Name
        {
            get { return "rolelist"; }
        }

        public bool Reordable
        {
            get { return false; }
        }

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
        }

        public bool SupportSelection
        {
            get { return true; }
        }

        public ICollectionDescriptor Descriptor
        {
            // A new descriptor is created on each read, and it holds no state.
            get { return new RolesDescriptor(); }
        }

        public ICollectionUpdater Updater
        {
            get { return this; }
        }

        public void Add(object data)
        {
            throw new NotImplementedException();
        }

        public void Reorder(ICollection<int> reorderedIndices)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The index is a position in the name-sorted order; for example, roles B, A, C sort to A,
        /// B, C, so index 0 removes A.
        /// </summary>
        public void RemoveAt(int index)
        {

            OrderedRoles[index].Remove();
        }

        private IList<Role> OrderedRoles
        {
            get
            {
                // Builds a new list on every read, ordered by Name, and OrderBy keeps equal names
                // in their original order.
                return _entity.Roles.OrderBy(x => x.Name).ToList();
            }
        }

        private class RolesDescriptor : ICollectionDescriptor
        {
            public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
            {
                return new List<ColumnDescription>
                {
                    new ColumnDescription
                    {
                        Name = "Icon",
                        Type = typeof(string)
                    },
                    new ColumnDescription
                    {
                        Name = "Name",
                        Type = typeof(string),
                        Template = new FieldTemplate()
                    }
                };
            }

            public CollectionItemDescription DescribeItem(object item)
            {
                var role = item as Role;
                return new CollectionItemDescription(new List<FieldDescription>
                {
                    new FieldDescription
                    {
                        Name = "Icon",
                        Value = ""
                    },
                    new FieldDescription
                    {
                        Name = "Name",
                        Value = role.Name
                    }
                })
                {
                    // Rows are selected by role id; hidden roles get the hidden CSS class and
                    // others get none.
                    SelectionKey = role.Id.ToString(),
                    CssClass = role.Hidden ? "hidden" : null
                };
            }
        }

        private class FieldTemplate : IFieldTemplate
        {
            public void InstantiateIn(Control container, FieldDescription field)
            {
                container.Controls.Add(new Panel
                {
                    Controls =
                    {
                        new Label
                        {
                            // The value is HTML-encoded before it becomes label text.
                            Text = InputOutputProcessor.HtmlEncode(field.Value.ToString())
                        }
                    }
                });
            }
        }
    }
}
