/*
 * Writes a NullNode as an empty Null element in the semantic model namespace and reads one back as
 * a new NullNode. Read acts only when the current node is Null in that namespace. It then skips
 * the whole element, content included, since a NullNode carries no data; otherwise it returns null
 * without moving the reader.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class NullNodeSurrogate : Surrogate<SemanticModel>
    {
        #region Constants

        private const string NullElement = "Null";

        #endregion

        #region Constructor

        public NullNodeSurrogate(SerializationManager<SemanticModel> serializationManager) : base(serializationManager)
        {
        }

        #endregion

        #region Surrogate<SemanticModel> Members

        protected internal override System.Type ObjectType => typeof (NullNode);

        protected internal override string ElementName => NullElement;

        protected override XmlNamespace XmlNamespace => XmlNamespace.SemanticModelNamespace;

        public override object Read(LancerXmlReader reader)
        {
            if (reader.CurrentNodeName == ElementName && reader.CheckCurrentNodeNamespace(XmlNamespace))
            {
                var result = new NullNode();
                reader.Skip();
                return result;
            }

            return null;
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            // The cast only checks that obj is a NullNode; a wrong type throws
            // InvalidCastException before any output.
            var _ = (NullNode)obj;
            writer.WriteStartElement(XmlNamespace, ElementName);
            writer.WriteEndElement();
        }

        #endregion
    }
}
