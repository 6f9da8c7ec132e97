/*
 * Adapts a role's hidden field list to the collection editor interfaces, acting as its own
 * updater. Items is rebuilt and sorted by field name on each read, and RemoveAt maps positions in
 * that sorted view back to the stored list. Add ignores a field already present by FieldId, and
 * reordering is not supported. The descriptor shows one Name column, rendered as HTML-encoded text
 * by FieldTemplate, with the field id as each row's selection key.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Validation;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
    internal sealed class HiddenFieldsProvider : ICollectionProvider, ICollectionUpdater
    {
        private readonly Role _role;

        public HiddenFieldsProvider(Role role)
        {
            _role = role;
        }

        /// <summary>
        /// A new sorted list on each access, so its indices match the role's storage order only
        /// when that order is already sorted by name.
        /// </summary>
        public IList<object> Items => _role.HiddenFields.OrderBy(x => x.Field.Name).Cast<object>().ToList();

        public string Name => "hiddenfields";

        public bool Reordable => false;

        public bool IsReadOnly => false;

        public bool SupportSelection => false;

        public ICollectionDescriptor Descriptor => new FieldDescriptor();

	    public ICollectionUpdater Updater => this;

	    public void Add(object data)
		{
			var fieldItem = (FieldFolderItem) data;
			// A FieldId already in the list is ignored without error, so each field is hidden at
			// most once.
			if (!_role.HiddenFields.Cast<FieldFolderItem>().Any(x => x.FieldId == fieldItem.FieldId))
				_role.HiddenFields.Add(fieldItem);
        }

		public void Reorder(ICollection<int> reorderedIndices)
		{
			throw new System.NotSupportedException();
		}

		public void RemoveAt(int index)
		{
			// The index refers to the name-sorted Items; its item is removed from the role's stored list.
			var item = (FieldFolderItem)Items[index];
			_role.HiddenFields.RemoveAt(_role.HiddenFields.Cast<FieldFolderItem>().ToList().IndexOf(item));
        }

        private class FieldTemplate : IFieldTemplate
        {
            public void InstantiateIn(Control container, FieldDescription field)
			{
				// The value is HTML-encoded before it becomes label text.
				container.Controls.Add(new Panel { Controls = { new Label { Text = InputOutputProcessor.HtmlEncode(field.Value.ToString()) } } });
            }
        }

        private class FieldDescriptor : ICollectionDescriptor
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
                return new CollectionItemDescription(new List<FieldDescription>{
                    new FieldDescription { Name = "Name", Value = ((FieldFolderItem)item).Field.Name}
                })
                {
                    // The field id, not the name, identifies the row, so two fields with the same
                    // name stay distinct.
                    SelectionKey = ((FieldFolderItem)item).FieldId.ToString()
                };
            }
        }
    }
}
