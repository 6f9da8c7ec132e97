using System;
using System.Collections.ObjectModel;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents the properties of an attribute reference.
	/// </summary>
	public class AttributeReference : SemanticModelItem
	{
		/// <summary>
		/// Set by AttributeReferenceCollection; the model is reached through it.
		/// </summary>
		private Entity _entity;
		private readonly AttributeReferencePath _path;
		private Attribute _attribute;
		private Guid _attributeId;
		private bool _resolveAttribute;

		/// <summary>
		/// Initializes a new instance of the <see cref="AttributeReference"/> class.
		/// </summary>
		public AttributeReference()
		{
			// The path is bound to this reference and never replaced.
			this._path = new AttributeReferencePath(this);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AttributeReference"/> class with specified attribute.
		/// </summary>
		/// <param name="attribute">The primary attribute of an attribute reference.</param>
		public AttributeReference(Attribute attribute)
			: this()
		{
			if (attribute == null)
			{
				throw new ArgumentNullException("attribute");
			}
			_attribute = attribute;
			// The id is copied so that the reference can be written out and resolved again later.
			_attributeId = _attribute.Id;
		}

		/// <summary>
		/// Gets or sets the <see cref="Entity"/> for this instance.
		/// </summary>
		public Entity Entity { get { return _entity; } internal set { _entity = value; } }

		/// <summary>
		/// Gets the path of an attribute reference.
		/// </summary>
		/// <remarks>The specified object is referenced by the collection.</remarks>
		public AttributeReferencePath Path { get { return _path; } }

		/// <summary>
		/// Gets or sets the primary attribute of an attribute reference. 
		/// While evaluation the attribute is the last in the path if it was specified. 
		/// </summary>
		public Attribute Attribute 
		{ 
			get
			{
				// A pending id is resolved against the model on read.
				ResolveAttribute();
				return _attribute;
			}
			set
			{
				// Assigning null keeps the previous id and pending state.
				_attribute = value;
				if (_attribute != null)
				{
					_attributeId = _attribute.Id;
				}
			}
		}

		internal Guid AttributeId 
		{ 
			get { return _attributeId; }
			set
			{
				// The id alone marks the reference for lookup on the next read of Attribute.
				_attributeId = value;
				_resolveAttribute = true;
			}
		}

		/// <summary>
		/// Gets the <see cref="SemanticModel"/> for this instance.
		/// </summary>
		public override SemanticModel SemanticModel 
		{ 
			get 
			{ 
				// A reference not in an entity has no model, and resolution cannot happen until it
				// has one.
				return _entity == null ? null : _entity.SemanticModel; 
			} 
			internal set { throw new NotSupportedException(); }
		}

		/// <summary>
		/// Returns a String representation of this attribute reference.
		/// </summary>
		/// <returns>A string representation of this attribute reference.</returns>
		public override string ToString()
		{
			var attr = Attribute;
			// Reading Attribute may try resolution and log a warning when the id is still unknown.
			return attr == null ? string.Empty : Attribute.ToString();
		}

		private void ResolveAttribute()
		{
			// On failure the flag stays set, so each later read retries and logs again.
			if (_resolveAttribute)
			{
				var semanticModel = SemanticModel;
				if (semanticModel != null)
				{
					_attribute = semanticModel.FindItem<Attribute>(_attributeId);
				}
				if (_attribute == null)
				{
					Diagnostics.DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _attributeId);
					return;
				}
				_resolveAttribute = false;
			}
		}
	}

	/// <summary>
	/// Represents a collection of <see cref="AttributeReference"/> objects.
	/// </summary>
	public class AttributeReferenceCollection : Collection<AttributeReference>
	{
		/// <summary>
		/// Every inserted reference gets this entity as owner.
		/// </summary>
		private readonly Entity _entity;

		internal AttributeReferenceCollection(Entity entity)
		{
			if (entity == null)
			{
				throw new ArgumentNullException("entity");
			}
			_entity = entity;
		}

		/// <summary>
		/// Adds an object to the end of the collection.
		/// </summary>
		/// <param name="enumerable">The list to add to the end of the collection.</param>
		public void AddRange(System.Collections.Generic.IEnumerable<AttributeReference> enumerable)
		{
			foreach (var attributeReference in enumerable)
			{
				Add(attributeReference);
			}
		}

		/// <summary>
		/// Removes all objects from the collection.
		/// </summary>
		protected override void ClearItems()
		{
			foreach(var item in Items)
			{
				// References are detached so they stop resolving through this entity.
				item.Entity = null;
			}
			base.ClearItems();
		}

		/// <summary>
		/// Inserts an object into the collection at the specified index. 
		/// </summary>
		/// <param name="index">The zero-based index at which item should be inserted.</param>
		/// <param name="item">The object to insert. </param>
		protected override void InsertItem(int index, AttributeReference item)
		{
			base.InsertItem(index, item);
			// Inserted first so that an index error leaves the item unowned.
			item.Entity = _entity;
		}

		/// <summary>
		/// Removes the object at the specified index of the collection.
		/// </summary>
		/// <param name="index">The zero-based index of the object to remove.</param>
		protected override void RemoveItem(int index)
		{
			var oldItem = Items[index];
			oldItem.Entity = null;
			base.RemoveItem(index);
		}

		/// <summary>
		///  Replaces the object at the specified index.
		/// </summary>
		/// <param name="index">The zero-based index of the object to replace.</param>
		/// <param name="item">The new value for the element at the specified index. </param>
		protected override void SetItem(int index, AttributeReference item)
		{
			var oldItem = Items[index];
			// The old reference is detached before the new one is attached.
			oldItem.Entity = null;
			base.SetItem(index, item);
			item.Entity = _entity;
		}
	}
}
