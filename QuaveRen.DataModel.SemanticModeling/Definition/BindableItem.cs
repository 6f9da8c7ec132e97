using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a named semantic model item which can be bound to a database object.
	/// </summary>
	public abstract class BindableItem : IdentifiableItem
	{
		private string _name;

		internal BindableItem()
		{
			// The parameterless path starts with an empty name rather than null.
			_name = string.Empty;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BindableItem"/> class with the specified name.
		/// </summary>
		/// <param name="name">The name of the item.</param>
		protected BindableItem(string name)
		{
			// The constructor rejects null, while the setter turns null into an empty string.
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			_name = name;
		}

		/// <summary>
		/// Gets or sets the name of the item.
		/// </summary>
		public virtual string Name
		{
			get { return _name; }
			// Name is never null after assignment; null becomes an empty string.
			set { _name = value ?? string.Empty; }
		}

		/// <summary>
		/// Gets or sets a value indicating whether the item is hidden.
		/// </summary>
		public bool Hidden { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Binding"/> of the item.
		/// </summary>
		public Binding Binding { get; set; }
	}
}
