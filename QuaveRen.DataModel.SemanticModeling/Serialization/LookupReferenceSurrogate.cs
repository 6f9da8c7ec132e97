/*
 * Converts a LookupReference to and from a LookupReference element with a BaseEntityId child,
 * written as a G-prefixed Guid, and an optional nested AttributeReference. The nested part is not
 * handled here: both directions ask the SerializationManager for a surrogate by type and let it
 * read or write the whole child element.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class LookupReferenceSurrogate : Surrogate<SemanticModel>
    {      
        #region Constants

        private const string LookupReferenceElement = "LookupReference";

        private const string ReferenceProperty = "AttributeReference";

        private const string BaseEntityIdProperty = "BaseEntityId";

        #endregion

        #region Constructor

        public LookupReferenceSurrogate(SerializationManager<SemanticModel> serializationManager) : base(serializationManager)
        {
        }

        #endregion

        #region Surrogate<SemanticModel> Members

        protected internal override System.Type ObjectType => typeof(LookupReference);

        protected internal override string ElementName => LookupReferenceElement;

        protected override XmlNamespace XmlNamespace => XmlNamespace.SemanticModelNamespace;

        /// <summary>
        /// Returns null, not an empty object, when ReadStartElement does not enter the element.
        /// </summary>
        public override object Read(LancerXmlReader reader)
        {
            if (reader.ReadStartElement(XmlNamespace, ElementName))
            {
                var result = new LookupReference();

                while (reader.MoveToNextDescendant())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case BaseEntityIdProperty:
                            result.BaseEntityId = reader.ReadGuidStartsWithGElement(XmlNamespace, BaseEntityIdProperty);
                            break;
                        case ReferenceProperty:
                            // The reader is still on the AttributeReference start tag, so the
                            // surrogate for that type reads the element from its start. Only a
                            // child named exactly "AttributeReference" is routed there.
                            Surrogate<SemanticModel> attributeReferenceSurrogate = SerializationManager.GetSurrogate(typeof(AttributeReference));
                            result.Reference = (AttributeReference)attributeReferenceSurrogate.Read(reader);
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError(
                                $"Unrecognized element: {reader.CurrentNodeName} into the processing element: {ElementName}.");
                            reader.Skip();
                            break;
                    }
                }

                reader.ReadEndElement();

                return result;
            }

            return null;
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            var lookupReference = (LookupReference) obj;
            writer.WriteStartElement(XmlNamespace, ElementName);
            // BaseEntityId is always written, Guid.Empty included, as G followed by the Guid text.
            writer.WriteGuidStartsWithGElement(XmlNamespace, BaseEntityIdProperty, lookupReference.BaseEntityId);
            // A null Reference writes no child, and Read then leaves Reference unset.
            if (lookupReference.Reference != null)
            {
                // The surrogate is chosen by the runtime type of Reference, while Read always asks
                // for typeof(AttributeReference); the two agree when Reference is exactly an
                // AttributeReference.
                var serializer = SerializationManager.GetSurrogate(lookupReference.Reference.GetType());
                serializer.Write(lookupReference.Reference, writer);
            }
            writer.WriteEndElement();
        }

        #endregion
    }
}
