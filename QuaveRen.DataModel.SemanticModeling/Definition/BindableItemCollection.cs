using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a collection of <see cref="BindableItem">bindable items</see>.
	/// </summary>
	/// <remarks><para>The collection provides specialized members to access and search objects.</para></remarks>
	/// <typeparam name="T">The <see cref="Type"/> item.</typeparam>
	public abstract class BindableItemCollection<T> : Collection<T> where T : BindableItem
	{
		/// <summary>
		/// Optional hooks; null means that no notification is sent.
		/// </summary>
		private readonly Action<T> _onInserted;
		private readonly Action<T> _onRemoved;

		/// <summary>
		/// Initializes a new instance of the <see cref="BindableItemCollection{T}"/> class.
		/// </summary>
		internal BindableItemCollection()
			: this(null, null)
		{
		}

		// Creating the constructor(Action<Binding> onInserted, Action<Binding> onRemoved) allow us to avoid recursive notification.
		// [AddItem] -> [PropertyChanged] -> [AddItem] ->.....

		/// <summary>
		/// Initializes a new instance of the <see cref="BindableItemCollection{T}"/> class
		/// with a specified actions.
		/// </summary>
		/// <param name="onInserted">A delegate to be performed when an item is inserted.</param>
		/// <param name="onRemoved">A delegate to be performed when an item is removed.</param>
		internal BindableItemCollection(Action<T> onInserted, Action<T> onRemoved)
		{
			_onInserted = onInserted;
			_onRemoved = onRemoved;
		}

		/// <summary>
		/// Adds an object to the end of the collection.
		/// </summary>
		/// <param name="enumerable">The list to add to the end of the collection.</param>
		public void AddRange(IEnumerable<T> enumerable)
		{
			foreach (var field in enumerable)
			{
				Add(field);
			}
		}

		/// <summary>
		/// Removes all objects from the collection.
		/// </summary>
		protected override void ClearItems()
		{
			// A copy is taken because the callbacks run after the list is emptied, so they see the
			// collection already cleared.
			var items = new List<T>(Items);
			base.ClearItems();
			foreach (var item in items)
			{
				OnItemRemoved(item);
			}
		}

		/// <summary>
		/// Inserts an object into the collection at the specified index. 
		/// </summary>
		/// <param name="index">The zero-based index at which item should be inserted.</param>
		/// <param name="item">The object to insert. </param>
		protected override void InsertItem(int index, T item)
		{
			// The callback runs after the insert, so it sees the item already in the collection.
			base.InsertItem(index, item);
			OnItemInserted(item);
		}

		/// <summary>
		/// Removes the object at the specified index of the collection.
		/// </summary>
		/// <param name="index">The zero-based index of the object to remove.</param>
		protected override void RemoveItem(int index)
		{
			var oldItem = Items[index];
			// Removal comes first so that the callback sees a collection without the item.
			base.RemoveItem(index);
			OnItemRemoved(oldItem);
		}

		/// <summary>
		///  Replaces the object at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the object to replace.</param>
		/// <param name="item">The new value for the element at the specified index. </param>
		protected override void SetItem(int index, T item)
		{
			var oldItem = Items[index];
			// Replacement is reported as a removal of the old item followed by an insertion of the
			// new one.
			base.SetItem(index, item);
			OnItemRemoved(oldItem);
			OnItemInserted(item);
		}

		/// <summary>
		/// Looks for the Field with the specified name in the the collection.
		/// </summary>
		/// <param name="fieldName">The name of the Field to look for.</param>
		/// <returns>true if name of the <see cref="BindableItem"/> is found; otherwise, false.</returns>
		public bool Contains(string fieldName)
		{
			return Find(fieldName) != null;
		}

		/// <summary>
		/// Finds the Field with the specified unique identifier.
		/// </summary>
		/// <param name="id">The value which identifies a <see cref="BindableItem"/> to look for.</param>
		/// <returns>The <see cref="BindableItem"/> with the specified unique identifier or null if item isn't found. </returns>
		public T Find(Guid id)
		{
			// The first match by id is returned; duplicate ids are not detected.
			return Items.FirstOrDefault(field => id == field.Id);
		}

		/// <summary>
		/// Finds the <see cref="BindableItem"/> with the specified name.
		/// </summary>
		/// <param name="name">The name of a <see cref="BindableItem"/> to locate.</param>
		/// <returns>The <see cref="BindableItem"/> with the specified name or null if item isn't found.</returns>
		public T Find(string name)
		{
			// A null name throws here, so Contains(null) throws too.
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			// Names are compared by ordinal, case-sensitive equality.
			return Items.FirstOrDefault(field => field.Name == name);
		}

		/// <summary>
		/// Notifies this class that the object was inserted.
		/// </summary>
		/// <param name="item">The object inserted from the collection.</param>
		protected virtual void OnItemInserted(T item)
		{
			if (_onInserted != null)
			{
				_onInserted(item);
			}
		}

		/// <summary>
		/// Notifies this class that the object was removed.
		/// </summary>
		/// <param name="item">The object removed from the collection.</param>
		protected virtual void OnItemRemoved(T item)
		{
			if (_onRemoved != null)
			{
				_onRemoved(item);
			}
		}
	}
}
