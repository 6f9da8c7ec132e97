/*
 * Maps the HierarchyCollection type to a Hierarchies element in the semantic model namespace
 * holding Hierarchy items, supplying only type, element name and namespace while the
 * CollectionSurrogate base does the reading and writing.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class HierarchyCollectionSurrogate : CollectionSurrogate<SemanticModel, Hierarchy>
	{
		private const string HierarchiesElement = "Hierarchies";

		#region Constructors

		public HierarchyCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		protected internal override Type ObjectType
		{
			get { return typeof(HierarchyCollection); }
		}

		protected internal override string ElementName
		{
			get { return HierarchiesElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}

	}

}
