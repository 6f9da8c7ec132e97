using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	/// <summary>
	/// Reads and writes a PerspectiveCollection as a Perspectives element holding Perspective
	/// items, the name SemanticModelSurrogate asks for.
	/// </summary>
	internal class PerspectiveCollectionSurrogate : CollectionSurrogate<SemanticModel, Perspective>
	{
		private const string PerspectivesElement = "Perspectives";

		#region Constructors

		public PerspectiveCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		protected internal override Type ObjectType
		{
			get { return typeof(PerspectiveCollection); }
		}

		protected internal override string ElementName
		{
			get { return PerspectivesElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}
	}
}
