/*
 * Binds EntityParameterCollection to an EntityParameters element in the semantic model namespace,
 * with EntityParameter items, leaving reading and writing to the inherited generic collection
 * surrogate; it adds no logic of its own.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class EntityParameterCollectionSurrogate : CollectionSurrogate<SemanticModel, EntityParameter>
    {
        private const string EntityParametersProperty = "EntityParameters";

        public EntityParameterCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }
        protected internal override Type ObjectType { get { return typeof(EntityParameterCollection); } }
        protected internal override string ElementName { get { return EntityParametersProperty; } }
        protected override XmlNamespace XmlNamespace { get { return Serialization.XmlNamespace.SemanticModelNamespace; } }
    }
}
