using System;
using System.Dynamic;
using System.Linq;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// A collection of <see cref="Expression"/> objects.
	/// The objects inside the collection have references to the SemanticQuery object.
	/// </summary>
	/// <see cref="Expression"/>
	/// <see cref="SemanticQuery"/>
	public class CalculatedAttributeCollection : ExpressionCollection
	{
		/// <summary>
		/// Each inserted expression gets this query as its owner.
		/// </summary>
		private readonly SemanticQuery _semanticQuery;

		/// <summary>
		/// Initializes a new instance of the <see cref="CalculatedAttributeCollection"/>.
		/// </summary>
		/// <param name="semanticQuery">The semantic query object.</param>
		internal CalculatedAttributeCollection(SemanticQuery semanticQuery)
		{
			if (semanticQuery == null)
			{
				throw new ArgumentNullException("semanticQuery");
			}
			_semanticQuery = semanticQuery;
		}

		/// <summary>
		/// Removes all objects from the collection.
		/// </summary>
		protected override void ClearItems()
		{
			foreach (Expression item in Items)
			{
				// Expressions are released before the list is emptied so that they stop reporting
				// this query.
				item.SemanticQuery = null;
			}
			base.ClearItems();
		}

		/// <summary>
		/// Insert an object into the collection at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which item should be inserted.</param>
		/// <param name="item">The object to insert.</param>
		/// <remarks>The specified index is greater than the number of items or less than zero.</remarks>
		protected override void InsertItem(int index, Expression item)
		{
			base.InsertItem(index, item);
			// Inserted first, so an index error leaves the item unowned.
			item.SemanticQuery = _semanticQuery;
		}

		/// <summary>
		/// Removes the object at the specified index of the collection.
		/// </summary>
		/// <param name="index"> The zero-based index of the object to remove.</param>
		protected override void RemoveItem(int index)
		{
			var item = Items[index];
			item.SemanticQuery = null;
			base.RemoveItem(index);
		}

		/// <summary>
		/// Replaces the object at the specified index of the collection.
		/// </summary>
		/// <param name="index">The zero-based index of the object to replace.</param>
		/// <param name="item">The object to replace item at the specified index.</param>
		/// <remarks>The specified index is greater than the number of items or less than zero.</remarks>
		protected override void SetItem(int index, Expression item)
		{
			var itemOld = Items[index];
			// The old expression is released before the new one is claimed.
			itemOld.SemanticQuery = null;
			base.SetItem(index, item);
			item.SemanticQuery = _semanticQuery;
		}
	}
}
