namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a semantic model item which can hold custom properties.
	/// </summary>
	public abstract class ExtensibleItem : SemanticModelItem
	{
		/// <summary>
		/// Created once and never replaced, so callers can keep the reference.
		/// </summary>
		private readonly CustomPropertyCollection _customProperties;

		internal ExtensibleItem()
		{
			// Every item starts with an empty, non-null property collection.
			_customProperties = new CustomPropertyCollection();
		}

		/// <summary>
		/// Gets the collection of <see cref="CustomProperty"/> objects.
		/// </summary>
		public CustomPropertyCollection CustomProperties { get { return _customProperties; } }
	}
}
