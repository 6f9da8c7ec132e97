using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a semantic model binding owned by a field.
	/// </summary>
	public abstract class Binding
	{
		private readonly BindingType _type;
		private string _name;

		internal Binding(BindingType type)
		{
			// Name starts empty, not null.
			this._type = type;
			this._name = String.Empty;
		}

		internal Binding(BindingType type, string name)
		{
			this._type = type;
			// The name is stored as given, so it can be null here and ToString may then return
			// null.
			this._name = name;
		}

		/// <summary>
		/// Gets the type of text binding.
		/// </summary>
		/// <value>The type of a binding is defined by <see cref="BindingType"/> enumeration.</value>
		public BindingType Type { get { return _type; } }

		/// <summary>
		/// Gets or sets the name of a column or database object to which the SemanticModeling element is bound.
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		/// <summary>
		/// Converts the name of the current element, to the String representation.
		/// </summary>
		/// <returns> The string representation of the Name of the current instance.</returns>
		public override string ToString()
		{
			// Returns null when the name is null.
			return _name;
		}
	}
}
