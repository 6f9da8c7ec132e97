/*
 * Declares the SortFields element of the semantic model namespace as the XML form of a
 * SortFieldCollection. SortField is the item type given to the collection base class, and nothing
 * besides type, element name and namespace is defined here.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class SortFieldCollectionSurrogate : CollectionSurrogate<SemanticModel, SortField>
	{
		private const string SortFieldsElement = "SortFields";

		public SortFieldCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager)
		{
		}

		#region ISurrogate Members

		protected internal override Type ObjectType
		{
			get { return typeof(SortFieldCollection); }
		}

		protected internal override string ElementName
		{
			get { return SortFieldsElement; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}

		#endregion
	}
}
