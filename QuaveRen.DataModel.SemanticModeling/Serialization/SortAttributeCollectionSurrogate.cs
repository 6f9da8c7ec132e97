/*
 * Collection surrogate for SortAttribute items whose element name is fixed per instance, so one
 * class can serve a collection under any property name; all handling beyond naming is inherited
 * from CollectionSurrogate.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal sealed class SortAttributeCollectionSurrogate : CollectionSurrogate<SemanticModel, SortAttribute>
	{
		private readonly string _collectionElementName;

		public SortAttributeCollectionSurrogate(SerializationManager<SemanticModel> serializationManager, string collectionElementName) : 
			base(serializationManager)
		{
			// SemanticModelSerializationManager passes "SortAttributes" and registers the instance
			// by this name only.
			_collectionElementName = collectionElementName;
		}

		protected internal override Type ObjectType
		{
			get { return typeof(SortAttributeCollection); }
		}

		protected internal override string ElementName
		{
			get { return _collectionElementName; }
		}

		protected override XmlNamespace XmlNamespace
		{
			get { return Serialization.XmlNamespace.SemanticModelNamespace; }
		}
	}
}
