/*
 * Maps AttributeReferenceCollection objects to a wrapper element whose name is chosen when the
 * surrogate is built. Reading and writing come from CollectionSurrogate, which hands each
 * AttributeReference to the surrogate for its element name or runtime type.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class AttributeReferenceCollectionSurrogate : CollectionSurrogate<SemanticModel, AttributeReference>
    {
        /// <summary>
        /// Each instance keeps its own element name, so one class can serve collections stored
        /// under different element names.
        /// </summary>
        private readonly string _collectionElementName;

        public AttributeReferenceCollectionSurrogate(
            SerializationManager<SemanticModel> serializationManager,
            string collectionElementName)
            : base(serializationManager)
        {
            // The name is stored as given and returned by ElementName; nothing here checks it for
            // null or empty.
            _collectionElementName = collectionElementName;
        }

        protected internal override Type ObjectType
        {
            get { return typeof(AttributeReferenceCollection); }
        }

        protected internal override string ElementName
        {
            get { return _collectionElementName; }
        }

        protected override XmlNamespace XmlNamespace
        {
            get { return XmlNamespace.SemanticModelNamespace; }
        }
    }
}
