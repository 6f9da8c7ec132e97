using System;
using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents the collection of role path items.
	/// </summary>
	public class AttributeReferencePath : Collection<RolePathItem>
	{
		/// <summary>
		/// Every item in the path gets this reference as its owner.
		/// </summary>
		private readonly AttributeReference _attributeReference;

		internal AttributeReferencePath(AttributeReference attributeReference)
		{
			if (attributeReference == null)
			{
				throw new ArgumentNullException("attributeReference");
			}
			_attributeReference = attributeReference;
		}

		/// <summary>
		/// Adds an object to the end of the collection.
		/// </summary>
		/// <param name="enumerable">The list to add to the end of the collection.</param>
		public void AddRange(System.Collections.Generic.IEnumerable<RolePathItem> enumerable)
		{
			foreach (var item in enumerable)
			{
				Add(item);
			}
		}

		/// <summary>
		/// Removes all objects from the collection.
		/// </summary>
		protected override void ClearItems()
		{
			foreach (var item in Items)
			{
				// Items are detached before the list is emptied.
				item.AttributeReference = null;
			}
			base.ClearItems();
		}

		/// <summary>
		/// Inserts an object into the collection at the specified index. 
		/// </summary>
		/// <param name="index">The zero-based index at which item should be inserted.</param>
		/// <param name="item">The object to insert. </param>
		protected override void InsertItem(int index, RolePathItem item)
		{
			base.InsertItem(index, item);
			// Inserted first, so an index error leaves the item unowned.
			item.AttributeReference = _attributeReference;
		}

		/// <summary>
		/// Removes the object at the specified index of the collection.
		/// </summary>
		/// <param name="index">The zero-based index of the object to remove.</param>
		protected override void RemoveItem(int index)
		{
			var oldItem = Items[index];
			oldItem.AttributeReference = null;
			base.RemoveItem(index);
		}

		/// <summary>
		/// Replaces the object at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the object to replace.</param>
		/// <param name="item">The new value for the element at the specified index. </param>
		protected override void SetItem(int index, RolePathItem item)
		{
			var itemOld = Items[index];
			// The old item is released before the new one is claimed, which also works when the
			// same item is set again.
			itemOld.AttributeReference = null;
			base.SetItem(index, item);
			item.AttributeReference = _attributeReference;
		}
	}
}
