/*
 * Converts an EntityReferenceNode to and from an EntityRef element holding the referenced entity's
 * ID in an EntityID child. Write also puts the entity's name in an XML comment before the ID. Read
 * takes only EntityID, so the name is not restored from the comment, and other children are traced
 * and skipped.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class EntityReferenceNodeSurrogate : Surrogate<SemanticModel>
    {
        private const string EntityReferenceElement = "EntityRef";
        private const string EntityIdProperty = "EntityID";

        public EntityReferenceNodeSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }
        protected internal override Type ObjectType { get { return typeof(EntityReferenceNode); } }
        protected internal override string ElementName { get { return EntityReferenceElement; } }
        protected override XmlNamespace XmlNamespace { get { return Serialization.XmlNamespace.SemanticModelNamespace; } }

        public override object Read(LancerXmlReader reader)
        {
            // When the start tag does not match, no node is built and null is returned.
            if (reader.ReadStartElement(XmlNamespace, ElementName))

            {
                var entityReferenceNode = new EntityReferenceNode();
                while (reader.MoveToNextDescendant())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case EntityIdProperty:
                            // The ID is parsed in the form WriteGuidStartsWithGElement produces in
                            // Write.
                            entityReferenceNode.EntityId = reader.ReadGuidStartsWithGElement(XmlNamespace, EntityIdProperty);
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
                            reader.Skip();
                            break;
                    }
                }

                reader.ReadEndElement();

                return entityReferenceNode;
            }

            return null;
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            var entityReferenceNode = (EntityReferenceNode)obj;
            writer.WriteStartElement(XmlNamespace, ElementName);
            try
            {
                // The name comment is optional output: when the node has no resolved Entity, the
                // NullReferenceException is caught and only the ID is written.
                writer.WriteComment(entityReferenceNode.Entity.Name);
            }
            catch (NullReferenceException)
            {
            }
            writer.WriteGuidStartsWithGElement(XmlNamespace, EntityIdProperty, entityReferenceNode.EntityId);
            writer.WriteEndElement();
        }
    }
}
