/*
 * Binds ParameterCollection to a Parameters element in the semantic model namespace. Reading and
 * writing the Parameter items is inherited from CollectionSurrogate; this class supplies only the
 * collection type, the element name and the namespace it is matched by.
 */
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class ParameterCollectionSurrogate : CollectionSurrogate<SemanticModel, Parameter>
    {
        #region Constants

        private const string ParametersElement = "Parameters";
        
        #endregion

        #region Constructor

        public ParameterCollectionSurrogate(SerializationManager<SemanticModel> serializationManager) : base(serializationManager)
        {
        }

        #endregion

        #region Surrogate<SemanticModel> Memebers

        protected internal override System.Type ObjectType => typeof(ParameterCollection);

        protected internal override string ElementName => ParametersElement;

        protected override XmlNamespace XmlNamespace => XmlNamespace.SemanticModelNamespace;

        #endregion
    }
}
