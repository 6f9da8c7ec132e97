/*
 * Maps CustomPropertyCollection objects to a "CustomProperties" element. Each item is read and
 * written through CollectionSurrogate, which looks up surrogates by element name or runtime type.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class CustomPropertyCollectionSurrogate : CollectionSurrogate<SemanticModel, CustomProperty>
    {
        /// <summary>
        /// Must match the "CustomProperties" name AttributeSurrogate uses both as a tag and as its
        /// surrogate lookup key.
        /// </summary>
        private const string CustomPropertiesElement = "CustomProperties";

        public CustomPropertyCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }

        protected internal override Type ObjectType
        {
            get { return typeof(CustomPropertyCollection); }
        }

        protected internal override string ElementName
        {
            get { return CustomPropertiesElement; }
        }

        protected override XmlNamespace XmlNamespace
        {
            get { return XmlNamespace.SemanticModelNamespace; }
        }
    }
}
