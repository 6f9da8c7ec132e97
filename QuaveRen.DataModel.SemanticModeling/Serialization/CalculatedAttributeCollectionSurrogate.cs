/*
 * Maps CalculatedAttributeCollection objects to a "CalculatedAttributes" element.
 * CollectionSurrogate handles the work. Each child element is read by the surrogate registered
 * under its element name and cast to Expression. Each item is written by the surrogate for its
 * runtime type.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class CalculatedAttributeCollectionSurrogate : CollectionSurrogate<SemanticModel, Expression>
    {
        private const string CalculatedAttributesElement = "CalculatedAttributes";

        public CalculatedAttributeCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }

        protected internal override Type ObjectType
        {
            get { return typeof(CalculatedAttributeCollection); }
        }

        protected internal override string ElementName
        {
            get { return CalculatedAttributesElement; }
        }

        protected override XmlNamespace XmlNamespace
        {
            get { return XmlNamespace.SemanticModelNamespace; }
        }
    }
}
