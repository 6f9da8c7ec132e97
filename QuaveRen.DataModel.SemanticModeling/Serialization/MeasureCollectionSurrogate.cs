/*
 * Binds MeasureCollection to a Measures element in the semantic model namespace. Reading and
 * writing the Expression items is inherited from CollectionSurrogate; this class supplies only the
 * collection type, the element name and the namespace. MeasureGroupSurrogate asks the manager for
 * a surrogate by this same element name when it reads a group's measures.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class MeasureCollectionSurrogate : CollectionSurrogate<SemanticModel, Expression>
    {
        #region Constants

        private const string MeasuresElement = "Measures";

        #endregion

        #region Constructor

        public MeasureCollectionSurrogate(SerializationManager<SemanticModel> serializationManager) : base(serializationManager)
        {
        }

        #endregion

        #region Surrogate<SemanticModel> Memebers

        protected internal override System.Type ObjectType => typeof(MeasureCollection);

        protected internal override string ElementName => MeasuresElement;

        protected override XmlNamespace XmlNamespace => XmlNamespace.SemanticModelNamespace;

        #endregion
    }
}
