using System;
using System.Collections.ObjectModel;
using QuaveRen.DataModel.SemanticModeling.Serialization;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents extensible metadata.
	/// </summary>
	/// <remarks>CustomProperty elements are used to store custom information and associate it with any semantic model element. </remarks>
	public class CustomProperty
	{
		private string _name;

		/// <summary>
		/// Initializes a new instance of the <see cref="CustomProperty"/> class.
		/// </summary>
		public CustomProperty() 
		{
			_name = string.Empty;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CustomProperty"/> class
		/// with a specified name.
		/// </summary>
		/// <param name="name">
		/// The name of the CustomProperty element. <see cref="Name"/>.
		/// </param>
		public CustomProperty(string name)
		{
			// Both null and empty names throw, but the setter later accepts and converts null.
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentNullException("name");
			}
			_name = name;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="CustomProperty"/> class
		/// with a specified name and custom property value.
		/// </summary>
		/// <param name="name">
		/// The name of the CustomProperty element. <see cref="Name"/>.
		/// </param>
		/// <param name="value">
		/// The value of the CustomProperty element. <see cref="Value"/>.
		/// </param>
		public CustomProperty(string name, object value)
			: this(name)
		{
			this.Value = value;
		}

		/// <summary>Gets or sets the name of the custom property.</summary>
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				// Null becomes an empty string, so Name is never null after assignment.
				if (value == null)
				{
					value = string.Empty;
				}
				_name = value;
			}
		}

		/// <summary>
		/// Specifies the format in which information should be written to an .xml file.
		/// </summary>
		public XmlNamespace XmlNamespace { get; set; }

		/// <summary>
		/// Gets or sets the value of extensible metadata item.
		/// </summary>
		public object Value { get; set; }

		/// <summary>
		/// Gets or sets the data type.
		/// </summary>
		public DataType DataType { get; set; }
	}

	/// <summary>
	/// Represents a collection of <see cref="CustomProperty"/> objects.
	/// </summary>
	public class CustomPropertyCollection : Collection<CustomProperty>
	{
		/// <summary>
		/// Internal, so only the library creates these; ExtensibleItem makes one per item.
		/// </summary>
		internal CustomPropertyCollection() { }

		/// <summary>
		/// Adds an object to the end of the collection.
		/// </summary>
		/// <param name="enumerable">The list to add to the end of the collection.</param>
		public void AddRange(System.Collections.Generic.IEnumerable<CustomProperty> enumerable)
		{
			foreach (var item in enumerable)
			{
				Add(item);
			}
		}

		/// <summary>
		/// Returns a value indicating whether the collection contains a specified custom property.
		/// </summary>
		/// <param name="name">Property name.</param>
		/// <returns>
		/// true if the specified <see cref="CustomProperty"/> is found; otherwise, false.
		/// </returns>
		public bool Contains(string name)
		{
			// The name comparison is case-sensitive; null matches only a property named null,
			// which the setter prevents.
			return System.Linq.Enumerable.Any(Items, x => name == x.Name);
		}

		/// <summary>
		/// Returns the custom property with the specified name.
		/// </summary>
		/// <param name="name">Property name.</param>
		public CustomProperty Find(string name)
		{
			// The first match wins when names are duplicated; null is returned when nothing
			// matches.
			return System.Linq.Enumerable.FirstOrDefault(Items, x => name == x.Name);
		}
	}
}
