/*
 * Binds EntityCollection to an Entities element in the semantic model namespace, with Entity as
 * the item type, leaving reading and writing to the inherited generic collection surrogate; it
 * adds no logic of its own.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class EntityCollectionSurrogate : CollectionSurrogate<SemanticModel, Entity>
    {
        private const string EntitiesProperty = "Entities";

        public EntityCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }
        protected internal override Type ObjectType { get { return typeof(EntityCollection); } }
        protected internal override string ElementName { get { return EntitiesProperty; } }
        protected override XmlNamespace XmlNamespace { get { return Serialization.XmlNamespace.SemanticModelNamespace; } }
    }
}
