/*
 * Writes a ModelItem as a single ModelItemID element, with no wrapper, whose text is its ItemId
 * Guid prefixed with G. Read first checks the current node's name and namespace without moving the
 * reader. On a match it reads the Guid element; otherwise it returns null and leaves the reader
 * where it was.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class ModelItemSurrogate : Surrogate<SemanticModel>
    {
        #region Constants

        private const string ModelItemIdElement = "ModelItemID";

        #endregion

        #region Constructor

        public ModelItemSurrogate(SerializationManager<SemanticModel> serializationManager) : base(serializationManager)
        {
        }

        #endregion

        #region Surrogate<SemanticModel> Members

        protected internal override System.Type ObjectType => typeof(ModelItem);

        protected internal override string ElementName => ModelItemIdElement;

        protected override XmlNamespace XmlNamespace => XmlNamespace.SemanticModelNamespace;

        public override object Read(LancerXmlReader reader)
        {
            if (reader.CurrentNodeName == ElementName && reader.CheckCurrentNodeNamespace(XmlNamespace))
            {
                return new ModelItem{ItemId = reader.ReadGuidStartsWithGElement(XmlNamespace, ModelItemIdElement)};
            }

            return null;
        }

        public override void Write(object obj, LancerXmlWriter writer)
        {
            var modelItem = (ModelItem) obj;
            // The ID is always written, Guid.Empty included, in the same G-prefixed form that Read
            // parses.
            writer.WriteGuidStartsWithGElement(XmlNamespace, ModelItemIdElement, modelItem.ItemId);
        }

        #endregion
    }
}
