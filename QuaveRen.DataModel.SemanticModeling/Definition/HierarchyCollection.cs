using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a collection of <see cref="Hierarchy"/>.
    /// </summary>
    public class HierarchyCollection : Collection<Hierarchy>
    {
        private readonly SemanticQuery _semanticQuery;

        /// <summary>
        /// The query given here becomes the SemanticQuery of every hierarchy added.
        /// </summary>
        internal HierarchyCollection(SemanticQuery semanticQuery)
        {
            if (semanticQuery == null) throw new ArgumentNullException("semanticQuery");

            _semanticQuery = semanticQuery;
        }

        /// <summary>
        /// Adds all the elements of the specified collection to the end of the <see cref="T:System.Collections.ObjectModel.Collection`1"/>.
        /// </summary>
        /// <param name="enumerable">A <see cref="T:System.Collections.Generic.IEnumerable`1"/>collection whose elements will be added.</param>
        public void AddRange(IEnumerable<Hierarchy> enumerable)
        {
            // Each item goes through Add so the override sets its query.
            foreach (Hierarchy item in enumerable)
            {
                Add(item);
            }
        }

		/// <summary>
		/// Clears the elements and sets semantic query to null for all items.
		/// </summary>
        protected override void ClearItems()
        {
            // Queries are cleared while Items still holds the hierarchies.
            foreach (Hierarchy item in Items)
            {
                item.SemanticQuery = null;
            }

            base.ClearItems();
        }

		/// <summary>
		/// Inserts an <see cref="Hierarchy"/> into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which the <see cref="Hierarchy"/> should be inserted.</param>
		/// <param name="item">The <see cref="Hierarchy"/> to insert.</param>
		/// <remarks>
		/// Also updates the <see cref="Hierarchy"/>'s item semantic query.
		/// </remarks>
        protected override void InsertItem(int index, Hierarchy item)
        {
            // The query is set after the base insert, so a failed insert leaves the hierarchy
            // detached.
            base.InsertItem(index, item);

            item.SemanticQuery = _semanticQuery;
        }

		/// <summary>
		/// Removes the element at the specified index from the collection.
		/// </summary>
		/// <param name="index">The zero-based index of the element to remove.</param>
		/// <remarks>
		/// Also updates the item's parent semantic query (to null).
		/// </remarks>
        protected override void RemoveItem(int index)
        {
            // Read before removal, while the index still refers to the item.
            Hierarchy item = Items[index];
            item.SemanticQuery = null;

            base.RemoveItem(index);
        }

		/// <summary>
		/// Replaces the element at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to replace.</param>
		/// <param name="item">The new value for the element at the specified index. The value can be null for reference types.</param>
		/// <remarks>
		/// Also updates the item's parent semantic query to null and then to the new value.
		/// </remarks>
        protected override void SetItem(int index, Hierarchy item)
        {
            // Detach before attach, so re-setting the same hierarchy at its own index keeps it
            // attached.
            Hierarchy currentItem = Items[index];
            currentItem.SemanticQuery = null;

            base.SetItem(index, item);

            item.SemanticQuery = _semanticQuery;
        }
    }
}
