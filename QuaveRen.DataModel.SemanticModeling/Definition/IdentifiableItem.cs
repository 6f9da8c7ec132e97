using System;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
	/// <summary>
	/// Represents a semantic model item which has a unique identifier and a description.
	/// </summary>
	public abstract class IdentifiableItem : ExtensibleItem
	{
		private Guid _id;
		private string _description;

		internal IdentifiableItem()
		{
			// A new identifier is drawn from the shared generator for every instance;
			// deserialization can overwrite it through the internal setter.
			Id = GuidGenerator.Instance.NewGuid();
			Description = string.Empty;
		}

		/// <summary>
		/// Gets the unique identifier of this instance.
		/// </summary>
		public Guid Id { get { return _id; } internal set { _id = value; } }

		/// <summary>
		/// Gets or sets the description of this instance.
		/// </summary>
		public string Description
		{
			get { return _description; }
			// Null is stored as an empty string so Description is never null.
			set { _description = value ?? string.Empty; }
		}
	}
}
