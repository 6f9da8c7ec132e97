/*
 * Declares the SubtotalSets element of the semantic model namespace as the XML form of a
 * SubtotalSetCollection. SubtotalSet is the item type given to the collection base class, and
 * nothing besides type, element name and namespace is defined here.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class SubtotalSetCollectionSurrogate : CollectionSurrogate<SemanticModel, SubtotalSet>
	{
		private const string SubtotalSetsElement = "SubtotalSets";

		public SubtotalSetCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(SubtotalSetCollection); }
		}

		protected internal override string ElementName
		{
			get { return SubtotalSetsElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion
	}
}
