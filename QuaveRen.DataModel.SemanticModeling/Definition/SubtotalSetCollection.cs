using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a collection of <see cref="SubtotalSet"/> objects.
    /// </summary>
    /// <remarks>
    /// Changes made to this collection are not executed immediately. SemanticQuery 
    /// can be executed to apply the changes.
    /// </remarks>
    public class SubtotalSetCollection : Collection<SubtotalSet>
    {
        /// <summary>
        /// Owner passed to every subtotal set added here; never null because the constructor
        /// rejects null.
        /// </summary>
        private readonly MeasureGroup _measureGroup;

        /// <summary>
        /// Initializes a new instance of the <see cref="SubtotalSetCollection"/> class.
        /// </summary>
        /// <param name="measureGroup">The parent measure group.</param>
        internal SubtotalSetCollection(MeasureGroup measureGroup)
        {
            if (measureGroup == null) throw new ArgumentNullException("measureGroup");
            _measureGroup = measureGroup;
        }

        /// <summary>
        /// Adds the objects contained in the specified collection to this collection.
        /// </summary>
        /// <param name="enumerable">collection.</param>
        public void AddRange(IEnumerable<SubtotalSet> enumerable)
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
            // Sets lose their measure group before the list is emptied, so they report no query
            // afterwards.
            foreach (var item in this.Items)
                item.MeasureGroup = null;

            base.ClearItems();
        }

        /// <summary>
        /// Inserts the given <see cref="SubtotalSet"/> into this collection.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <param name="item">SubtotalSet.</param>
        protected override void InsertItem(int index, SubtotalSet item)
        {
            // The owner is assigned after the base insert, so a failed insert does not change the
            // set.
            base.InsertItem(index, item);
            item.MeasureGroup = _measureGroup;
        }

        /// <summary>
        /// Removes a specific <see cref="SubtotalSet"/> from this collection.
        /// </summary>
        /// <param name="index">Index.</param>
        protected override void RemoveItem(int index)
        {
            // Read before removal, since the index no longer refers to this set afterwards.
            var item = this.Items[index];
            item.MeasureGroup = null;

            base.RemoveItem(index);
        }

        /// <summary>
        /// Sets the given <see cref="SubtotalSet"/> to this collection.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <param name="item">SubtotalSet.</param>
        protected override void SetItem(int index, SubtotalSet item)
        {
            // The old set is detached before the new one is attached; reassigning the same set at
            // its own index keeps it attached.
            var oldItem = this.Items[index];
            oldItem.MeasureGroup = null;

            base.SetItem(index, item);
            item.MeasureGroup = _measureGroup;
        }
    }
}
