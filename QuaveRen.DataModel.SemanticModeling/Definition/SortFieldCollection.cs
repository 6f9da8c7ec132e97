using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a collection of <see cref="SortField"/> objects.
    /// </summary>
    /// <remarks>
    /// Changes made to this collection are not executed immediately. SemanticQuery 
    /// can be executed to apply the changes.
    /// </remarks>
    public class SortFieldCollection : Collection<SortField>
    {
        /// <summary>
        /// Every item inserted or set here gets this hierarchy as its owner, and every item
        /// removed, replaced or cleared loses it.
        /// </summary>
        private readonly Hierarchy _hierarchy;
        /// <summary>
        /// Initializes a new instance of the <b>SortFieldCollection</b> class.
        /// </summary>
        /// <param name="hierarchy">Hierarchy.</param>
        public SortFieldCollection(Hierarchy hierarchy)
        {
            if (hierarchy == null) throw new ArgumentNullException("hierarchy");
            _hierarchy = hierarchy;
        }

        /// <summary>
        /// Adds the objects contained in the specified collection to this collection.
        /// </summary>
        /// <param name="enumerable">collection.</param>
        public void AddRange(IEnumerable<SortField> enumerable)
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
            // Owners are detached before the base clears the list, because afterwards the items
            // are no longer reachable.
            foreach (var item in this.Items)
                item.Hierarchy = null;

            base.ClearItems();
        }

        /// <summary>
        /// Inserts the given <see cref="SortField"/> into the collection.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <param name="item">SortField.</param>
        protected override void InsertItem(int index, SortField item)
        {
            // The owner is assigned only after the base insert succeeds, so an out-of-range index
            // leaves the item untouched.
            base.InsertItem(index, item);
            item.Hierarchy = _hierarchy;
        }

        /// <summary>
        /// Removes a specific <see cref="SortField"/> from this collection.
        /// </summary>
        /// <param name="index">Index.</param>
        protected override void RemoveItem(int index)
        {
            // The item is read before removal, because afterwards the index points at a different
            // item or past the end.
            var item = this.Items[index];
            item.Hierarchy = null;

            base.RemoveItem(index);
        }

        /// <summary>
        /// Sets the given <see cref="SortField"/> to this collection.
        /// </summary>
        /// <param name="index">Index.</param>
        /// <param name="item">SortField.</param>
        protected override void SetItem(int index, SortField item)
        {
            // The displaced item is detached first, then the new one attached; setting an item at
            // its own index leaves it with the hierarchy.
            var oldItem = this.Items[index];
            oldItem.Hierarchy = null;

            base.SetItem(index, item);
            item.Hierarchy = _hierarchy;
        }

        /// <summary>
        /// Matches with == on Expression, so the result depends on that type's equality; the first
        /// match wins and null is returned when nothing matches.
        /// </summary>
        public SortField Find(Expression expression)
        {
            foreach (var item in this)
            {
                if (item.Expression == expression)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Shifts every order at or above index, for example orders 0,2,3 with index 2 and count 1
        /// become 0,3,4, which opens a gap at 2.
        /// </summary>
        public void IncreaseFieldOrdersAfter(int index, int count)
        {
            foreach (var item in this)
            {
                if (item.FieldOrder >= index)
                {
                    item.FieldOrder += count;
                }
            }
        }

        /// <summary>
        /// Uses a strict greater-than, unlike the increase, so the field at index itself keeps its
        /// order; with orders 0,2,3, index 2 and count 1 they become 0,2,2.
        /// </summary>
        public void DecreaseFieldOrdersAfter(int index, int count)
        {
            foreach (var item in this)
            {
                if (item.FieldOrder > index)
                {
                    item.FieldOrder -= count;
                }
            }
        }

        /// <summary>
        /// Keeps the position, order and direction but builds a new SortField, so the old instance
        /// is detached and a different one is attached.
        /// </summary>
        public void Replace(Expression oldExpression, Expression newExpression)
        {
            var item = Find(oldExpression);
            if (item == null)
                return;
            var index = IndexOf(item);
            RemoveAt(index);
            Insert(index, new SortField(item.FieldOrder, newExpression, item.SortDirection));
        }

        /// <summary>
        /// Does nothing when no field has the expression.
        /// </summary>
        public void SetFieldOrder(Expression expression, int order)
        {
            var item = Find(expression);
            if (item != null)
                item.FieldOrder = order;
        }
    }
}
