using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a collection of <see cref="Expression"/>.
	/// </summary>
	public class DetailCollection : ExpressionCollection
	{
		private readonly Grouping _grouping;

        /// <summary>
        /// The owning grouping is fixed here and becomes the parent of every expression added to
        /// the details.
        /// </summary>
        internal DetailCollection(Grouping grouping)
        {
            // A detail collection cannot exist without a grouping, because each inserted
            // expression is parented to it.
            if (grouping == null) throw new ArgumentNullException("grouping");

            _grouping = grouping;
        }

        /// <summary>
        /// Clears the elements and sets parent <see cref="SemanticQueryItem"/> to null for every item.
        /// </summary>
        protected override void ClearItems()
        {
            // Parents are cleared before the base clear, while Items still holds the expressions
            // to detach.
            foreach (Expression expression in Items)
            {
                expression.ParentSemanticQueryItem = null;
            }

            base.ClearItems();
        }

        /// <summary>
        /// Inserts an <see cref="Expression"/> into the collection at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which the <see cref="Expression"/> should be inserted.</param>
        /// <param name="item">The <see cref="Expression"/> to insert.</param>
        /// <remarks>
        /// Also updates <see cref="Expression"/>'s parent <see cref="SemanticQueryItem"/>.
        /// </remarks>
        protected override void InsertItem(int index, Expression item)
        {
            // The parent is set only after the base insert, so a failed insert, such as a bad
            // index, leaves the item unchanged. A null item would throw on this line after it was
            // already stored.
            base.InsertItem(index, item);

            item.ParentSemanticQueryItem = _grouping;
        }

        /// <summary>
        /// Removes the element at the specified index from the collection.
        /// </summary>
        /// <param name="index">The zero-based index of the element to remove.</param>
        /// <remarks>
        /// Also updates <see cref="Expression"/>'s parent <see cref="SemanticQueryItem"/> (to null).
        /// </remarks>
        protected override void RemoveItem(int index)
        {
            // The outgoing expression is read before removal, because after base.RemoveItem the
            // index points to another item or is out of range.
            Expression definition = Items[index];
            definition.ParentSemanticQueryItem = null;

            base.RemoveItem(index);
        }

        /// <summary>
        /// Replaces the element at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to replace.</param>
        /// <param name="item">The new value for the element at the specified index. The value can be null for reference types.</param>
        /// <remarks>
        /// Also updates <see cref="Expression"/>'s parent <see cref="SemanticQueryItem"/> to null and then to the new value.
        /// </remarks>
        protected override void SetItem(int index, Expression item)
        {
			// The replaced expression is detached first and the new one attached after, so the
			// same expression set at its own index ends up with the grouping as parent.
			Expression currentItem = Items[index];
            currentItem.ParentSemanticQueryItem = null;

            base.SetItem(index, item);

            item.ParentSemanticQueryItem = _grouping;
        }
	}
}
