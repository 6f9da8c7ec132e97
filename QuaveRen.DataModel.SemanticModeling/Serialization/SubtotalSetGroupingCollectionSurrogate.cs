/*
 * Ties SubtotalSetGroupingCollection to the SubtotalGroupings element. SubtotalSetSurrogate
 * fetches this surrogate from the manager by that element name when reading and by the
 * collection's runtime type when writing. The name here and the matching constant there must stay
 * equal.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class SubtotalSetGroupingCollectionSurrogate : CollectionSurrogate<SemanticModel, SubtotalSetGroupingItem>
	{
		private const string SubtotalGroupingsProperty = "SubtotalGroupings";

		public SubtotalSetGroupingCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(SubtotalSetGroupingCollection); }
		}

		protected internal override string ElementName
		{
			get { return SubtotalGroupingsProperty; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion
	}
}
