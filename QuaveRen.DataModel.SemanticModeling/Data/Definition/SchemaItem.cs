namespace QuaveRen.DataModel.SemanticModeling.Data.Definition
{
	/// <summary>
	/// Represents base class for database schema objects.
	/// </summary>
	public abstract class SchemaItem
	{
		/// <summary>
		/// Initializes a new instance of the <see cref=" SchemaItem"/> class with the specified name.
		/// </summary>
		/// <param name="name">The name of a schema item.</param>
		protected SchemaItem(string name)
		{
			// No null check is made here, so a derived class may pass null and Name will then be
			// null.
			this.Name = name;
		}

		/// <summary>
		/// Gets the name of schema item.
		/// </summary>
		public string Name { get; private set; }
	}
}
