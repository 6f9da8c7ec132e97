using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a groupings collection of the subtotal set.
    /// </summary>
    /// <remarks>
    /// Changes made to this collection are not executed immediately. SemanticQuery 
    /// can be executed to apply the changes.
    /// </remarks>
    public class SubtotalSetGroupingCollection: Collection<SubtotalSetGroupingItem>
    {
        /// <summary>
        /// Owner passed to every grouping item added here; the constructor rejects null.
        /// </summary>
        private readonly SubtotalSet _subtotalSet;

        /// <summary>
        /// Initializes a new instance of the <see cref="SubtotalSetGroupingCollection"/> class.
        /// </summary>
        /// <param name="subtotalSet">Parent subtotal set.</param>
        internal SubtotalSetGroupingCollection(SubtotalSet subtotalSet)
        {
            if (subtotalSet == null) throw new ArgumentNullException("subtotalSet");
            _subtotalSet = subtotalSet;
        }

        /// <summary>
        /// Adds the objects contained in the specified collection to this collection.
        /// </summary>
        /// <param name="enumerable">collection.</param>
        public void AddRange(IEnumerable<SubtotalSetGroupingItem> enumerable)
        {
            foreach (var item in enumerable)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Removes all elements from this collection.
        /// </summary>
        protected override void ClearItems()
        {
            // Items are detached before clearing, while they are still reachable through Items.
            foreach (var item in this.Items)
                item.SubtotalSet = null;

            base.ClearItems();
        }

        /// <summary>
        /// Inserts the given <see cref="SubtotalSetGroupingItem"/> into this collection.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <param name="item">GroupingItem.</param>
        protected override void InsertItem(int index, SubtotalSetGroupingItem item)
        {
            // The owner is assigned only after a successful base insert.
            base.InsertItem(index, item);
            item.SubtotalSet = _subtotalSet;
        }

        /// <summary>
        /// Removes a specific <see cref="SubtotalSetGroupingItem"/> from this collection.
        /// </summary>
        /// <param name="index">Index.</param>
        protected override void RemoveItem(int index)
        {
            // The item is captured before removal, since the index shifts afterwards.
            var item = this.Items[index];
            item.SubtotalSet = null;

            base.RemoveItem(index);
        }

        /// <summary>
        /// Sets the given <see cref="SubtotalSetGroupingItem"/> to this collection.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <param name="item">GroupingItem.</param>
        protected override void SetItem(int index, SubtotalSetGroupingItem item)
        {
            // The old item is detached, then the new one attached; the same item placed at its own
            // index stays attached.
            var oldItem = this.Items[index];
            oldItem.SubtotalSet = null;

            base.SetItem(index, item);
            item.SubtotalSet = _subtotalSet;
        }
    }
}
