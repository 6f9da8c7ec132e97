/*
 * Writes a Linguistics object as a Linguistics element in the semantic model namespace, with
 * optional SingularName and PluralName children, and reads that element back into a new
 * Linguistics. Read consumes the start element, then handles each child by name and closes the
 * element after the loop. Write opens the element, adds each name that is set, and closes it. Both
 * directions use the same element names, so what Write produces can be read back by Read.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    /// <summary>
    /// Reads and writes the Linguistics element with its singular and plural names.
    /// </summary>
    internal class LinguisticsSurrogate : Surrogate<SemanticModel>
    {
        #region Constants

        private const string LinguisticsElement = "Linguistics";

        private const string SingularNameProperty = "SingularName";

        private const string PluralNameProperty = "PluralName";

        #endregion

        #region Constructor

        public LinguisticsSurrogate(SerializationManager<SemanticModel> serializationManager) : base(serializationManager)
        {
        }

        #endregion

        #region Surrogate<SemanticModel> Members

        protected internal override System.Type ObjectType => typeof(Linguistics);

        protected internal override string ElementName => LinguisticsElement;

        protected override XmlNamespace XmlNamespace => XmlNamespace.SemanticModelNamespace;

        /// <summary>
        /// Returns null when the reader is not at a Linguistics start element; unknown children are
        /// logged and skipped so reading continues.
        /// </summary>
        public override object Read(LancerXmlReader reader)
        {
            if (reader.ReadStartElement(XmlNamespace, ElementName))
            {
                var result = new Linguistics();

                // Children are handled in document order, so a repeated SingularName or PluralName
                // overwrites the value read before it.
                while (reader.MoveToNextDescendant())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case SingularNameProperty:
                            result.SingularName = reader.ReadStringElement(XmlNamespace, SingularNameProperty);
                            break;
                        case PluralNameProperty:
                            result.PluralName = reader.ReadStringElement(XmlNamespace, PluralNameProperty);
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError(
                                $"Unrecognized element: {reader.CurrentNodeName} into the processing element: {ElementName}.");
                            reader.Skip();
                            break;
                    }
                }

                // Closing the element after the loop leaves the reader past this Linguistics
                // element for the caller.
                reader.ReadEndElement();

                return result;
            }

            return null;
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            // The cast throws if obj is not a Linguistics, and a null obj fails at the first
            // property access.
            var linguistics = (Linguistics) obj;
            writer.WriteStartElement(XmlNamespace, ElementName);
            // WriteValue throws on null, so a name that is not set is omitted.
            if (linguistics.SingularName != null)
                writer.WriteElement(XmlNamespace, SingularNameProperty, linguistics.SingularName);
            // An empty name is still written, as an element with no text, unlike
            // WriteElementIfNotDefault, which would drop it.
            if (linguistics.PluralName != null)
                writer.WriteElement(XmlNamespace, PluralNameProperty, linguistics.PluralName);
            writer.WriteEndElement();
        }

        #endregion
    }
}
