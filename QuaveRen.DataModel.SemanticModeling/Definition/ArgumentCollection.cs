using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// A collection of <see cref="Expression"/> objects.
	/// </summary>
	public abstract class ExpressionCollection : Collection<Expression>
	{
		/// <summary>
		/// Insert the objects into end of the collection.
		/// </summary>
		/// <param name="enumerable">List of objects to add.</param>
		public void AddRange(IEnumerable<Expression> enumerable)
		{
			// Each item goes through Add, so derived collections run their InsertItem hooks for
			// every item.
			foreach (var item in enumerable)
			{
				Add(item);
			}
		}

		/// <summary>
		/// Finds the expression with the specified name.
		/// </summary>
		/// <param name="expressionName">The name of the expression to locate.</param>
		/// <returns>The value of the <see cref="Expression"/> with specified name if the specified value exists. If the expression isn't found, null.</returns>
		public Expression Find(string expressionName)
		{
			// The first match wins when names are duplicated; a null name matches only an item
			// whose Name is null.
			foreach (var item in Items)
			{
				if (expressionName == item.Name)
				{
					return item;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// A collection of <see cref="Expression"/> objects.
	/// The objects inside the collection have references to the FunctionNode object.
	/// </summary>
	public class ArgumentCollection : ExpressionCollection
	{
		/// <summary>
		/// The owning node, assigned as parent to every argument it holds.
		/// </summary>
		private readonly FunctionNode _functionNode;

		/// <summary>
		/// Initializes a new instance of the <see cref="ArgumentCollection"/> class.
		/// </summary>
		/// <param name="functionNode">The <see cref="FunctionNode"/> object.</param>
		internal ArgumentCollection(FunctionNode functionNode)
		{
			// Every argument needs a parent node, so a collection without one is rejected.
			if (functionNode == null)
			{
				throw new ArgumentNullException("functionNode");
			}
			this._functionNode = functionNode;
		}

		/// <summary>
		/// Removes all objects from the <see cref="ArgumentCollection"/>.
		/// </summary>
		protected override void ClearItems()
		{
			// Parents are detached before the items are dropped so that no expression keeps
			// pointing at this node.
			foreach (Expression item in Items)
			{
				item.ParentSemanticQueryItem = null;
			}
			base.ClearItems();
		}

		/// <summary>
		/// Insert an object into the <see cref="ArgumentCollection"/> at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index at which item should be inserted.</param>
		/// <param name="item">The object to insert.</param>
		/// <remarks>The specified index is greater than the number of items or less than zero.</remarks>
		protected override void InsertItem(int index, Expression item)
		{
			// The base insert runs first, so a bad index throws before the parent link is changed.
			base.InsertItem(index, item);
			item.ParentSemanticQueryItem = _functionNode;
		}

		/// <summary>
		/// Removes the object at the specified index of the <see cref="ArgumentCollection"/>.
		/// </summary>
		/// <param name="index"> The zero-based index of the object to remove.</param>
		protected override void RemoveItem(int index)
		{
			var item = Items[index];
			// The item is read before removal because the index is no longer valid afterwards.
			item.ParentSemanticQueryItem = null;
			base.RemoveItem(index);
		}

		/// <summary>
		/// Replaces the object at the specified index in the <see cref="ArgumentCollection"/>.
		/// </summary>
		/// <param name="index">The zero-based index of the object to replace.</param>
		/// <param name="item">The object to replace item at the specified index.</param>
		protected override void SetItem(int index, Expression item)
		{
			var itemOld = Items[index];
			// The old item is detached before the new one is attached, which keeps things right
			// when the same item is set again in its own place.
			itemOld.ParentSemanticQueryItem = null;
			base.SetItem(index, item);
			item.ParentSemanticQueryItem = _functionNode;
		}
	}
}
