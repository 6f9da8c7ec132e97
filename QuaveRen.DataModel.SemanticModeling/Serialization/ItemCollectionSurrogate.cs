/*
 * Maps ItemCollection to a ModelItems element in the semantic model namespace. It overrides only
 * the type, element name and namespace, so reading and writing the items come from
 * CollectionSurrogate.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class ItemCollectionSurrogate : CollectionSurrogate<SemanticModel, ModelItem>
	{
		private const string ItemsElement = "ModelItems";

		public ItemCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		protected internal override Type ObjectType
		{
			get { return typeof(ItemCollection); }
		}

		protected internal override string ElementName
		{
			get { return ItemsElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return XmlNamespace.SemanticModelNamespace; }
		}
	}
}
