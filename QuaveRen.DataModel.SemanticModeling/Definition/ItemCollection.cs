using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a collection of perspective items.
	/// </summary>
    public class ItemCollection  : Collection<ModelItem>
    {
        private readonly Perspective _perspective;

        /// <summary>
        /// The perspective given here becomes the Perspective of every item added.
        /// </summary>
        internal ItemCollection(Perspective perspective)
        {
            if (perspective == null) throw new ArgumentNullException("perspective");

            _perspective = perspective;
        }

        /// <summary>
        /// Adds all the elements of the specified collection to the end of the <see cref="T:System.Collections.ObjectModel.Collection`1"/>.
        /// </summary>
        /// <param name="enumerable">A <see cref="T:System.Collections.Generic.IEnumerable`1"/>collection whose elements will be added.</param>
        public void AddRange(IEnumerable<ModelItem> enumerable)
        {
            // Each item goes through Add so the override sets its perspective.
            foreach (ModelItem item in enumerable)
            {
                Add(item);
            }
        }

		/// <summary>
		/// Clears the elements and sets perspective to null for all items.
		/// </summary>
        protected override void ClearItems()
        {
            // Perspectives are cleared while Items still holds the entries.
            foreach (ModelItem item in Items)
			{
				item.Perspective = null;
			}

            base.ClearItems();
        }

		/// <summary>
		/// Inserts an <see cref="ModelItem"/> into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which the <see cref="ModelItem"/> should be inserted.</param>
		/// <param name="item">The <see cref="ModelItem"/> to insert.</param>
        /// <remarks>
        /// Also updates the <see cref="ModelItem"/>'s perspective.
        /// </remarks>
        protected override void InsertItem(int index, ModelItem item)
        {
            // The perspective is set after the base insert, so a failed insert leaves the item
            // unattached.
            base.InsertItem(index, item);

			item.Perspective = _perspective;
        }

		/// <summary>
		/// Removes the element at the specified index from the collection.
		/// </summary>
        /// <param name="index">The zero-based index of the element to remove.</param>
        /// <remarks>
        /// Also updates the item's perspective (to null).
        /// </remarks>
        protected override void RemoveItem(int index)
        {
            // Read before removal, while the index still refers to the item.
            ModelItem item = Items[index];
            item.Perspective = null;

            base.RemoveItem(index);
        }

		/// <summary>
		/// Replaces the element at the specified index.
		/// </summary>
        /// <param name="index">The zero-based index of the element to replace.</param>
        /// <param name="item">The new value for the element at the specified index. The value can be null for reference types.</param>
        /// <remarks>
        /// Also updates the <see cref="ModelItem"/>'s perspective to null and then to the new value.
        /// </remarks>
        protected override void SetItem(int index, ModelItem item)
        {
            // Detach before attach, so re-setting the same item at its own index keeps its
            // perspective.
            ModelItem currentItem = Items[index];
            currentItem.Perspective = null;

            base.SetItem(index, item);

            item.Perspective = _perspective;
        }
    }
}
