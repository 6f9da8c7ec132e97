using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a collection of <see cref="FieldFolderItem"/>.
    /// </summary>
    public class HiddenFieldCollection : Collection<FieldFolderItem>
    {
        private readonly Role _role;

        /// <summary>
        /// The role given here becomes the Role of every folder item added.
        /// </summary>
        internal HiddenFieldCollection(Role role)
        {
            if (role == null) throw new ArgumentNullException("role");

            _role = role;
        }

        /// <summary>
        /// Adds all the elements of the specified collection to the end of the <see cref="T:System.Collections.ObjectModel.Collection`1"/>.
        /// </summary>
        /// <param name="enumerable">A <see cref="T:System.Collections.Generic.IEnumerable`1"/>collection whose elements will be added.</param>
        public void AddRange(IEnumerable<FieldFolderItem> enumerable)
        {
            // Each item goes through Add so the override sets its role.
            foreach (FieldFolderItem item in enumerable)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Clears the elements and sets the role to null for all items.
        /// </summary>
        protected override void ClearItems()
        {
            // Roles are cleared while Items still holds the entries.
            foreach (FieldFolderItem item in Items)
            {
                item.Role = null;
            }

            base.ClearItems();
        }

        /// <summary>
        /// Inserts an <see cref="FieldFolderItem"/> into the collection at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which the <see cref="FieldFolderItem"/> should be inserted.</param>
        /// <param name="item">The <see cref="FieldFolderItem"/> to insert.</param>
        /// <remarks>
        /// Also updates the <see cref="FieldFolderItem"/>'s parent role.
        /// </remarks>
        protected override void InsertItem(int index, FieldFolderItem item)
        {
            // The role is set after the base insert, so a failed insert leaves the item without a
            // role.
            base.InsertItem(index, item);

            item.Role = _role;
        }

        /// <summary>
        /// Removes the element at the specified index from the collection.
        /// </summary>
        /// <param name="index">The zero-based index of the element to remove.</param>
        /// <remarks>
        /// Also updates the <see cref="FieldFolderItem"/>'s parent role (to null).
        /// </remarks>
        protected override void RemoveItem(int index)
        {
            // Read before removal, while the index still refers to the item.
            FieldFolderItem item = Items[index];
            item.Role = null;

            base.RemoveItem(index);
        }

        /// <summary>
        /// Replaces the element at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to replace.</param>
        /// <param name="item">The new value for the element at the specified index. The value can be null for reference types.</param>
        /// <remarks>
        /// Also updates the <see cref="FieldFolderItem"/>'s parent role to null and then to the new value.
        /// </remarks>
        protected override void SetItem(int index, FieldFolderItem item)
        {
            // Detach before attach, so re-setting the same item at its own index keeps it attached
            // to the role.
            FieldFolderItem currentItem = Items[index];
            currentItem.Role = null;

            base.SetItem(index, item);

            item.Role = _role;
        }
    }
}
