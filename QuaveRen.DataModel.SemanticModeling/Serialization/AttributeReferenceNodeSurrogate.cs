/*
 * Reads and writes an AttributeReferenceNode as an "AttributeRef" element. The node points either
 * to a stored attribute by ID or to a calculated attribute by name. Read accepts either child
 * element. Write emits exactly one of them and throws when the node has neither.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class AttributeReferenceNodeSurrogate : Surrogate<SemanticModel>
    {
        /// <summary>
        /// The element and property names are the XML tags used on both the read side and the write
        /// side, so changing one changes the file format.
        /// </summary>
        private const string AttributeReferenceElement = "AttributeRef";    
        private const string AttributeIdProperty = "AttributeID";
        private const string AttributeNameProperty = "AttributeName";

        public AttributeReferenceNodeSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }

        protected internal override Type ObjectType
        {
            get { return typeof(AttributeReferenceNode); }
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
            // When the start element does not match, Read returns null without creating a node.
            if (reader.ReadStartElement(XmlNamespace, ElementName))
            {
                AttributeReferenceNode attributeReferenceNode = new AttributeReferenceNode();

                // Children may appear in any order. If both appear, both values are set on the
                // node.
                while (reader.MoveToNextDescendant())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case AttributeIdProperty:
                            // The ID is read with the reader's "starts with G" GUID format, which
                            // matches WriteGuidStartsWithGElement in Write.
                            attributeReferenceNode.AttributeId = reader.ReadGuidStartsWithGElement(XmlNamespace, AttributeIdProperty);
                            break;
                        case AttributeNameProperty:
                            // Only the name text is stored here. Turning it into a calculated
                            // attribute is left to AttributeReferenceNode.
                            attributeReferenceNode.CalculatedAttributeName = reader.ReadStringElement(XmlNamespace, AttributeNameProperty);
                            break;
                        default:
                            // Unknown children are logged and skipped, so one unexpected element
                            // does not stop the rest of the node from loading.
                            DiagContext.SemanticModeling.TraceError("Unrecognized element: {0} into the processing element: {1}.", reader.CurrentNodeName, ElementName);
                            reader.Skip();
                            break;
                    }
                }
                // Closes the "AttributeRef" element so the caller's reader is left just after it.
                reader.ReadEndElement();
                return attributeReferenceNode;
            }
            else
            {
                return null;
            }
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            AttributeReferenceNode attributeReferenceNode = (AttributeReferenceNode)obj;

            writer.WriteStartElement(XmlNamespace, ElementName);

            // A non-empty AttributeId takes priority. When it is set, no name is written, even if
            // a calculated attribute is also present.
            if (attributeReferenceNode.AttributeId != Guid.Empty)
            {
                // The attribute's name is written as an XML comment ahead of the ID. If resolving
                // the name throws NullReferenceException, the comment is dropped and the ID is
                // still written.
                try
                {
                    writer.WriteComment(attributeReferenceNode.Attribute.Name);
                }
                catch (NullReferenceException)
                {
                }
                writer.WriteGuidStartsWithGElement(XmlNamespace, AttributeIdProperty, attributeReferenceNode.AttributeId);
            }
            else if (attributeReferenceNode.CalculatedAttribute != null)
            {
                // This branch runs only for an empty ID with a non-null CalculatedAttribute. The
                // name written here is read back into CalculatedAttributeName.
                writer.WriteElement(XmlNamespace, AttributeNameProperty, attributeReferenceNode.CalculatedAttributeName);
            }
            else
            {
                // Reached when the node has an empty ID and no calculated attribute. By then the
                // start element has already been written to the writer.
                throw new InvalidOperationException();
            }

            writer.WriteEndElement();
        }
    }

}
