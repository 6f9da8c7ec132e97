using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    /// <summary>
    /// Provider of security roles list. It's source is the entity specified in constructor or null.
    /// </summary>
    internal sealed class RolesProvider : ICollectionProvider, ICollectionUpdater
    {
        /// <summary>
        /// The source entity.
        /// </summary>
        private readonly Entity _entity;

        /// <summary>
        /// Read-only flag.
        /// </summary>
        private readonly bool _isReadOnly;

        /// <summary>
        /// Creates a new provider with default read-only flag value.
        /// </summary>
        /// <param name="entity">The entity with the security roles.</param>
        public RolesProvider(Entity entity)
            : this(entity, false)
        {
        }

        /// <summary>
        /// Creates a new provider.
        /// </summary>
        /// <param name="entity">The entity with the security roles.</param>
        /// <param name="isReadonly">Fields in item are read-only if true.</param>
        public RolesProvider(Entity entity, bool isReadonly)
        {
            _entity = entity;
            _isReadOnly = isReadonly;
        }

        /// <summary>
        /// Gets the roles list or an empty list if entity is null.
        /// </summary>
        public IList<object> Items
        {
            get
            {
                if (_entity == null)
                {
                    // With no entity the list is empty, not null, so callers can enumerate it
                    // without a check.
                    return new object[0];
                }

                // Each call returns a new list, so changing it does not change the entity's roles.
                return OrderedRoles.Cast<object>().ToList();
            }
        }

        /// <summary>
        /// Gets the key name for scripting.
        /// </summary>
        public string Name
        {
            get
            {
                // The key used for scripting; renaming it changes the name scripts look up.
                return "rolelist";
            }
        }

        /// <summary>
        /// Gets a reorder impossibility flag.
        /// </summary>
        public bool Reordable
        {
            get
            {
                // Always false, consistent with Reorder throwing; the UI must not offer
                // reordering.
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the source is read-only.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the source (UI control) supports selection.
        /// </summary>
        public bool SupportSelection
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the descriptor for describing the further UI.
        /// </summary>
        public ICollectionDescriptor Descriptor
        {
            get
            {
                return new RolesDescriptor();
            }
        }

        /// <summary>
        /// Gets the implementation of <see cref="ICollectionUpdater"/> interface, returns this instance.
        /// </summary>
        public ICollectionUpdater Updater
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Doesn't implement adding item to the roles list.
        /// </summary>
        /// <param name="data">Unknown. It is an AJAX-deserialized object.</param>
        public void Add(object data)
        {
            // Adding roles is not supported by this provider.
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Doesn't implement reordering of items in the list.
        /// </summary>
        /// <param name="reorderedIndices">Nope.</param>
        public void Reorder(ICollection<int> reorderedIndices)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Removes the item at given index from roles list.
        /// </summary>
        /// <param name="index">Index of item to remove.</param>
        public void RemoveAt(int index)
        {
            // The index refers to the name-sorted order that Items exposes, not to the order of
            // _entity.Roles, so both must sort the same way; an index outside that range makes the
            // list indexer throw ArgumentOutOfRangeException.
            var item = OrderedRoles[index];
            item.Remove();
        }

        /// <summary>
        /// Gets the sorted list of teh _entity.Roles by Name.
        /// </summary>
        private IList<Role> OrderedRoles
        {
            get
            {
                // The sort is rebuilt on every call and copied with ToList, so removing a role
                // never changes a sequence that is still being enumerated. OrderBy is stable, so
                // roles with equal names keep their relative order from Roles.
                return _entity.Roles.OrderBy(x => x.Name).ToList();
            }
        }

        /// <summary>
        /// Template thet return a wrapped UI.Label instance for role name field.
        /// </summary>
        private class FieldTemplate : IFieldTemplate
        {
            /// <summary>
            /// Wraps a <see cref="UI.Label"/> into <see cref="UI.WebControls.Panel"/> and add it as a child
            /// to a given <see cref="UI.Control"/> container.
            /// </summary>
            /// <param name="container">Container control, <b>div</b> tag in our case.</param>
            /// <param name="field">Description of current field.</param>
            public void InstantiateIn(Control container, FieldDescription field)
            {
                container.Controls.Add(new Panel
                {
                    Controls =
                        {
                            new Label
                            {
                                // Label renders its Text without encoding, so the role name is
                                // HTML-encoded here before it reaches the page.
                                Text = InputOutputProcessor.HtmlEncode(field.Value.ToString())
                            }
                        }
                });
            }
        }

        /// <summary>
        /// Descriptor for describing the provider's collection in UI.
        /// </summary>
        private class RolesDescriptor : ICollectionDescriptor
        {
            /// <summary>
            /// Returns the roles list descriptor.
            /// </summary>
            /// <param name="provider">Ignored.</param>
            /// <returns>List of <see cref="ColumnDescription"/> with elements "Icon" and "Name"</returns>
            public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
            {
                // These column names must match the FieldDescription names in DescribeItem. The
                // Icon column has no template, and its value is always an empty string.
                return new List<ColumnDescription>
                    {
                        new ColumnDescription { Name = "Icon", Type = typeof(string) },
                        new ColumnDescription
                        {
                            Name = "Name",
                            Type = typeof(string),
                            Template = new FieldTemplate()
                        }
                    };
            }

            /// <summary>
            /// Description of list item.
            /// </summary>
            /// <param name="item">Item object, <see cref="Role"/> instance in our case.</param>
            /// <returns>Items's description.</returns>
            public CollectionItemDescription DescribeItem(object item)
            {
                var result = new CollectionItemDescription(new List<FieldDescription>
                    {
                        new FieldDescription
                            {
                                Name = "Icon",
                                Value = string.Empty
                            },
                        new FieldDescription
                            {
                                Name = "Name",
                                Value = ((Role)item).Name
                            }
                    })
                    {
                        // The selection key is the role Id rather than the row position, so a
                        // selection stays with its role when removal or sorting shifts rows.
                        // Hidden roles get the "hidden" CSS class; a null class adds none.
                        SelectionKey = ((Role)item).Id.ToString(),
                        CssClass = ((Role)item).Hidden ? "hidden" : null
                    };
                return result;
            }
        }
    }
}
