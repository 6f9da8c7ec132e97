/*
 * A read-only source for the collection editor that lists what a role is linked to. It describes
 * two filterable, non-editable string columns, Name and Type, and turns each RelatedItemContract
 * into field values under the same names. It acts as its own descriptor and offers no updater.
 */
using QuaveRen.Server.Management.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
namespace QuaveRen.Server.Management.Controls
{
    internal class RoleRelatedItemsProvider : ICollectionProvider, ICollectionDescriptor
    {
        private const string ColumnName = "Name";
        private const string ColumnType = "Type";
        private readonly string _role;
        public IList<object> Items
        {
            get
            {
                // Queries RolesDataSource on every read, so each access returns a new list built
                // from current data.
                return RolesDataSource.SelectItemsForRole(this._role).Cast<object>().ToList<object>();
            }
        }
        public string Name
        {
            get
            {
                return "RoleRelatedItems";
            }
        }
        public bool Reordable
        {
            get
            {
                return false;
            }
        }
        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }
        public bool SupportSelection
        {
            get
            {
                return false;
            }
        }
        public ICollectionDescriptor Descriptor
        {
            get
            {
                return this;
            }
        }
        public ICollectionUpdater Updater
        {
            get
            {
                // Reading Updater always throws, in line with IsReadOnly being true.
                throw new NotSupportedException("Collection editing is not supported.");
            }
        }
        public RoleRelatedItemsProvider(string role)
        {
            // Null and empty role names both throw ArgumentNullException.
            if (string.IsNullOrEmpty(role))
            {
                throw new ArgumentNullException("role");
            }
            this._role = role;
        }
        public IList<ColumnDescription> DescribeCollection(ICollectionProvider provider)
        {
            return new List<ColumnDescription>
			{
				new ColumnDescription
				{
					Name = "Name",
					Label = SR.RoleRelatedItems_NameLabel,
					IsEditable = false,
					ShowFilter = true,
					Type = typeof(string)
				},
				new ColumnDescription
				{
					Name = "Type",
					Label = SR.RoleRelatedItems_TypeLabel,
					IsEditable = false,
					ShowFilter = true,
					Type = typeof(string)
				}
			};
        }
        public CollectionItemDescription DescribeItem(object item)
        {
            // Items must be RelatedItemContract instances as returned by Items; any other type
            // fails this cast. The field names match the column names above, so each value lines
            // up with its column.
            RelatedItemContract relatedItemContract = (RelatedItemContract)item;
            return new CollectionItemDescription(new List<FieldDescription>
			{
				new FieldDescription
				{
					Name = "Name",
					Value = relatedItemContract.Name
				},
				new FieldDescription
				{
					Name = "Type",
					Value = relatedItemContract.Type
				}
			});
        }
    }
}
