using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents an expression path.
    /// </summary>
    public class ExpressionPath : Collection<RolePathItem>
    {
        private readonly Expression _expression;

        /// <summary>
        /// The path belongs to exactly one expression, given here, which becomes the Expression of
        /// each added item.
        /// </summary>
        internal ExpressionPath(Expression expression)
        {
            if (expression == null) throw new ArgumentNullException("expression");

            _expression = expression;
        }

        /// <summary>
        /// Adds all the elements of the specified collection to the end of the collection.
        /// </summary>
        /// <param name="enumerable">A <see cref="T:System.Collections.Generic.IEnumerable`1"/>collection whose elements will be added.</param>
        public void AddRange(IEnumerable<RolePathItem> enumerable)
        {
            // Add is used for each item so the override sets its Expression; a null enumerable
            // throws.
            foreach (RolePathItem item in enumerable)
            {
                Add(item);
            }
        }

		/// <summary>
		/// Clears the elements and sets expression to null for all items.
		/// </summary>
        protected override void ClearItems()
        {
            // Items are unlinked before the base clear empties the list they are read from.
            foreach (RolePathItem rolePathItem in Items)
            {
                rolePathItem.Expression = null;
            }

            base.ClearItems();
        }

		/// <summary>
		/// Inserts an <see cref="RolePathItem"/> into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which the <see cref="RolePathItem"/> should be inserted.</param>
		/// <param name="item">The <see cref="RolePathItem"/> to insert.</param>
		/// <remarks>
		/// Also updates the <see cref="RolePathItem"/>'s parent expression.
		/// </remarks>
        protected override void InsertItem(int index, RolePathItem item)
        {
            // The parent is set after the base insert, so an insert that throws leaves the item
            // unlinked.
            base.InsertItem(index, item);

            item.Expression = _expression;
        }

		/// <summary>
		/// Removes the element at the specified index from the collection.
		/// </summary>
		/// <param name="index">The zero-based index of the element to remove.</param>
		/// <remarks>
		/// Also updates the item's parent expression (to null).
		/// </remarks>
        protected override void RemoveItem(int index)
        {
            // The item is read before removal, while the index still refers to it.
            RolePathItem item = Items[index];
            item.Expression = null;

            base.RemoveItem(index);
        }

		/// <summary>
		/// Replaces the element at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the element to replace.</param>
		/// <param name="item">The new value for the element at the specified index. The value can be null for reference types.</param>
		/// <remarks>
		/// Also updates the <see cref="RolePathItem"/>'s parent expression to null and then to the new value.
		/// </remarks>
        protected override void SetItem(int index, RolePathItem item)
        {
            RolePathItem currentItem = Items[index];
            // Detach happens before attach, so setting the same item at its own index leaves it
            // attached.
            currentItem.Expression = null;

            base.SetItem(index, item);

            item.Expression = _expression;
        }
    }
}
