/*
 * Binds MeasureGroupCollection to a MeasureGroups element in the semantic model namespace. All
 * reading and writing of the MeasureGroup items is inherited from CollectionSurrogate; this class
 * provides only the collection type, the element name and the namespace it is matched by.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class MeasureGroupCollectionSurrogate : CollectionSurrogate<SemanticModel, MeasureGroup>
    {
        #region Constants

        private const string MeasureGroupsElement = "MeasureGroups";

        #endregion

        #region Constructor

        public MeasureGroupCollectionSurrogate(SerializationManager<SemanticModel> serializationManager) : base(serializationManager)
        {
        }

        #endregion

        #region Surrogate<SemanticModel> Memebers

        protected internal override System.Type ObjectType => typeof(MeasureGroupCollection);

        protected internal override string ElementName => MeasureGroupsElement;

        protected override XmlNamespace XmlNamespace => XmlNamespace.SemanticModelNamespace;

        #endregion
    }
}
