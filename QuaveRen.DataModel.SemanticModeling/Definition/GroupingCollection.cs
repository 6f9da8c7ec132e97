using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a collection of <see cref="Grouping"/>.
    /// </summary>
    public class GroupingCollection : Collection<Grouping>
    {
        private readonly Hierarchy _hierarchy;

        /// <summary>
        /// The hierarchy given here becomes the Hierarchy of every grouping added.
        /// </summary>
        internal GroupingCollection(Hierarchy hierarchy)
        {
            if (hierarchy == null) throw new ArgumentNullException("hierarchy");

            _hierarchy = hierarchy;
        }

        /// <summary>
        /// Adds all the elements of the specified collection to the end of the <see cref="T:System.Collections.ObjectModel.Collection`1"/>.
        /// </summary>
        /// <param name="enumerable">A <see cref="T:System.Collections.Generic.IEnumerable`1"/>collection whose elements will be added.</param>
        public void AddRange(IEnumerable<Grouping> enumerable)
        {
            // Each item goes through Add so the override sets its hierarchy.
            foreach (Grouping item in enumerable)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Clears the elements and sets hierarchy to null for all items.
        /// </summary>
        protected override void ClearItems()
        {
            // Back-links are cleared while Items still holds the groupings.
            foreach (Grouping item in Items)
            {
                item.Hierarchy = null;
            }

            base.ClearItems();
        }

		/// <summary>
		/// Inserts an <see cref="Grouping"/> into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which the <see cref="Grouping"/> should be inserted.</param>
		/// <param name="item">The <see cref="Grouping"/> to insert.</param>
		/// <remarks>
		/// Also updates the <see cref="Grouping"/>'s parent hierarchy.
		/// </remarks>
        protected override void InsertItem(int index, Grouping item)
        {
            // The hierarchy is set after the base insert, so a failed insert leaves the grouping
            // detached.
            base.InsertItem(index, item);

            item.Hierarchy = _hierarchy;
        }

		/// <summary>
		/// Removes the element at the specified index from the collection.
		/// </summary>
		/// <param name="index">The zero-based index of the element to remove.</param>
		/// <remarks>
		/// Also updates the <see cref="Grouping"/>'s parent hierarchy (to null).
		/// </remarks>
        protected override void RemoveItem(int index)
        {
            // Read before base.RemoveItem, while the index still refers to the item.
            Grouping item = Items[index];
            item.Hierarchy = null;

            base.RemoveItem(index);
        }

		/// <summary>
		/// Replaces the element at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to replace.</param>
		/// <param name="item">The new value for the element at the specified index. The value can be null for reference types.</param>
		/// <remarks>
		/// Also updates the <see cref="Grouping"/>'s parent hierarchy to null and then to the new value.
		/// </remarks>
        protected override void SetItem(int index, Grouping item)
        {
            // Detach before attach, so re-setting the same grouping at its own index keeps it
            // attached.
            Grouping currentItem = Items[index];
            currentItem.Hierarchy = null;

            base.SetItem(index, item);

            item.Hierarchy = _hierarchy;
        }
	}
}
