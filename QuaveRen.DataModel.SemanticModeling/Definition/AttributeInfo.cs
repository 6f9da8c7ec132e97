namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represent a tuple of entity and attribute names.
	/// </summary>
	public class AttributeInfo
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AttributeInfo"/> class.
		/// </summary>
		/// <param name="entityName">The name of the entity.</param>
		/// <param name="attributeName">The name of the attribute.</param>
		public AttributeInfo(string entityName, string attributeName)
		{
			// The names are kept as given, with no null checks.
			this.EntityName = entityName;
			this.AttributeName = attributeName;
		}

		/// <summary>
		/// Gets the entity name.
		/// </summary>
		public string EntityName { get; private set; }

		/// <summary>
		/// Gets the attribute name.
		/// </summary>
		public string AttributeName { get; private set; }
	}
}
