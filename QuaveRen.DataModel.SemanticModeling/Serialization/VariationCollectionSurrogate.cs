/*
 * Declares the Variations element of the semantic model namespace as the XML form of a
 * VariationCollection. Its items are the model's Attribute type, fully qualified because the
 * System namespace imported above also has an Attribute.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class VariationCollectionSurrogate : CollectionSurrogate<SemanticModel, QuaveRen.DataModel.SemanticModeling.Definition.Attribute>
	{
		private const string VariationsElement = "Variations";

		public VariationCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(VariationCollection); }
		}

		protected internal override string ElementName
		{
			get { return VariationsElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion
	}
}
