/*
 * Reads and writes an AttributeReference as an "AttributeReference" element. The element holds a
 * role path and the ID of the attribute being referenced. The path is handed to whichever
 * surrogate the serialization manager registers for the path's runtime type. That surrogate
 * returns a list, which is appended to the reference's existing Path.
 */
using System;
using System.Collections.Generic;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class AttributeReferenceSurrogate : Surrogate<SemanticModel>
    {
        private const string AttributeReferenceElement = "AttributeReference";
        private const string PathElement = "Path";
        private const string AttributeIdProperty = "AttributeID";

        public AttributeReferenceSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }

        protected internal override Type ObjectType
        {
            get { return typeof(AttributeReference); }
        }

        protected internal override string ElementName
        {
            get { return AttributeReferenceElement; }
        }

        protected override XmlNamespace XmlNamespace
        {
            get { return XmlNamespace.SemanticModelNamespace; }
        }

        public override object Read(LancerXmlReader reader)
        {
            // On a non-matching start element, Read returns null and the reader is not advanced
            // further here.
            if (reader.ReadStartElement(XmlNamespace, ElementName))
            {
                AttributeReference attributeReference = new AttributeReference();

                while (reader.MoveToNextDescendant())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case PathElement:
                            // The surrogate is found by the runtime type of the new, empty Path
                            // object, so registration for AttributeReferencePath decides how the
                            // "Path" child is parsed.
                            Surrogate<SemanticModel> pathSurrogate = SerializationManager.GetSurrogate(attributeReference.Path.GetType());
                            // The collection surrogate returns a List of items, not an
                            // AttributeReferencePath. Its items are therefore appended to the Path
                            // the constructor created.
                            attributeReference.Path.AddRange((IEnumerable<RolePathItem>)pathSurrogate.Read(reader));
                            break;
                        case AttributeIdProperty:
                            attributeReference.AttributeId = reader.ReadGuidStartsWithGElement(XmlNamespace, AttributeIdProperty);
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
                            reader.Skip();
                            break;
                    }
                }
                // If no "Path" child appeared, the reference is returned with an empty path.
                reader.ReadEndElement();
                return attributeReference;
            }
            else
            {
                return null;
            }
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            AttributeReference attributeReference = (AttributeReference)obj;

            writer.WriteStartElement(XmlNamespace, ElementName);

            // The path is written before the ID. Read accepts either order.
            Surrogate<SemanticModel> pathSurrogate = SerializationManager.GetSurrogate(attributeReference.Path.GetType());
            // An empty path produces no "Path" element, because CollectionSurrogate writes nothing
            // for a collection with no items.
            pathSurrogate.Write(attributeReference.Path, writer);
            // The ID is always written, even when it is Guid.Empty.
            writer.WriteGuidStartsWithGElement(XmlNamespace, AttributeIdProperty, attributeReference.AttributeId);

            writer.WriteEndElement();
        }
    }
}
