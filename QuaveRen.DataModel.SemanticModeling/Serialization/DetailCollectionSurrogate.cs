/*
 * Binds DetailCollection to a Details element in the semantic model namespace, with Expression as
 * the item type, leaving reading and writing to the inherited generic collection surrogate; it
 * adds no logic of its own.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class DetailCollectionSurrogate : CollectionSurrogate<SemanticModel, Expression>
    {
        private const string DetailsElement = "Details";

        public DetailCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }
        protected internal override Type ObjectType { get { return typeof(DetailCollection); } }
        protected internal override string ElementName { get { return DetailsElement; } }
        protected override XmlNamespace XmlNamespace { get { return Serialization.XmlNamespace.SemanticModelNamespace; } }
    }
}
