namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a column binding owned by a field.
	/// </summary>
	public class ColumnBinding : Binding
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ColumnBinding"/> class.
		/// </summary>
		public ColumnBinding() : base(BindingType.Column) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="ColumnBinding"/> class
		/// with specified name.
		/// </summary>
		/// <param name="name">The name of a column or database object to which the SemanticModeling element is bound.</param>
		public ColumnBinding(string name) : base(BindingType.Column, name) { }
	}
}
