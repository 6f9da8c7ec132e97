/*
 * Converts a ParameterReferenceNode to and from a ParameterRef element whose only known child is
 * ParameterName, a string. Read returns null when ReadStartElement does not enter the element.
 * Other children are traced and skipped, and if ParameterName appears more than once the last one
 * wins.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class ParameterReferenceNodeSurrogate : Surrogate<SemanticModel>
    {  
        #region Constants

        private const string ParameterReferenceElement = "ParameterRef";

        private const string ParameterNameProperty = "ParameterName";

        #endregion

        #region Constructor

        public ParameterReferenceNodeSurrogate(SerializationManager<SemanticModel> serializationManager) : base(serializationManager)
        {
        }

        #endregion

        #region Surrogate<SemanticModel> Members

        protected internal override System.Type ObjectType => typeof(ParameterReferenceNode);

        protected internal override string ElementName => ParameterReferenceElement;

        protected override XmlNamespace XmlNamespace => XmlNamespace.SemanticModelNamespace;

        public override object Read(LancerXmlReader reader)
        {
            if (reader.ReadStartElement(XmlNamespace, ElementName))
            {
                var result = new ParameterReferenceNode();

                while (reader.MoveToNextDescendant())
                {
                    switch (reader.CurrentNodeName)
                    {
                        case ParameterNameProperty:
                            result.ParameterName = reader.ReadStringElement(XmlNamespace, ParameterNameProperty);
                            break;
                        default:
                            DiagContext.SemanticModeling.TraceError(
                                $"Unrecognized element: {reader.CurrentNodeName} into the processing element: {ElementName}.");
                            reader.Skip();
                            break;
                    }
                }

                // Closes ParameterRef once the child loop has run out of descendants.
                reader.ReadEndElement();

                return result;
            }

            return null;
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            var node = (ParameterReferenceNode) obj;
            writer.WriteStartElement(XmlNamespace, ElementName);
            // ParameterName must not be null: the string WriteElement path throws
            // ArgumentNullException after the ParameterRef and ParameterName start tags are
            // already written. An empty string writes an empty ParameterName element.
            writer.WriteElement(XmlNamespace, ParameterNameProperty, node.ParameterName);
            writer.WriteEndElement();
        }

        #endregion
    }
}
