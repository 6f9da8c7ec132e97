/*
 * Presents a role's hidden fields to the model editor as a collection that cannot be reordered or
 * selected, and the provider also acts as its own updater. Items builds a new list sorted by field
 * name on each read. The nested descriptor renders each entry as one HTML-encoded "Name" column
 * and keys it by field id. Add skips a field that is already hidden, matching by id. RemoveAt maps
 * an index in the sorted view back to the underlying HiddenFields list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal sealed class HiddenFieldsProvider : ICollectionProvider, ICollectionUpdater
    {
        private readonly Role _role;

        #region Constructors

        public HiddenFieldsProvider(Role role)
        {
            _role = role;
        }

        #endregion

        #region ICollectionProvider

        public IList<object> Items
        {
            get
            {
                // A fresh sorted copy is returned each time, so the indices the editor works with
                // refer to this name order, not to the stored order.
                return _role.HiddenFields.OrderBy(x => x.Field.Name).Cast<object>().ToList();
            }
        }

        public string Name
        {
            get { return "hiddenfields"; }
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
            get { return false; }
        }

        public ICollectionDescriptor Descriptor
        {
            get { return new FieldDescriptor(); }
        }

        public ICollectionUpdater Updater
        {
            get { return this; }
        }

        #endregion

        #region ICollectionUpdater

        public void Add(object data)
        {
            var fieldItem = (FieldFolderItem)data;
            // Duplicates are detected by FieldId, not by reference, so adding another item for an
            // already hidden field leaves the list unchanged.
            if (!_role.HiddenFields.Cast<FieldFolderItem>().Any(x => x.FieldId == fieldItem.FieldId))
                _role.HiddenFields.Add(fieldItem);
        }

        /// <summary>
        /// This matches Reordable returning false.
        /// </summary>
        public void Reorder(ICollection<int> reorderedIndices)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            // Example: stored [B, A] sorts to [A, B]. RemoveAt(0) takes A, finds it at stored
            // index 1 with IndexOf and removes that entry.
            var item = (FieldFolderItem)Items[index];
            _role.HiddenFields.RemoveAt(_role.HiddenFields.Cast<FieldFolderItem>().ToList().IndexOf(item));
        }

        #endregion

        #region Nested types

        private sealed class FieldTemplate : IFieldTemplate
        {
            public void InstantiateIn(Control container, FieldDescription field)
            {
                // Each cell is a panel holding a label, and the value is HTML-encoded before it
                // becomes the label text.
                container.Controls.Add(new Panel
                {
                    Controls =
                    {
                        new Label {Text = InputOutputProcessor.HtmlEncode(field.Value.ToString())}
                    }
                });
            }
        }

        private sealed class FieldDescriptor : ICollectionDescriptor
        {
            public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
            {
                return new List<ColumnDescription>
                {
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
                var description = new CollectionItemDescription(new List<FieldDescription>
                {
                    new FieldDescription
                    {
                        Name = "Name",
                        Value = ((FieldFolderItem) item).Field.Name
                    }
                });
                // The key is the field id as text, even though this provider reports
                // SupportSelection as false.
                description.SelectionKey = ((FieldFolderItem)item).FieldId.ToString();
                return description;
            }
        }

        #endregion
    }
}
