/*
 * Maps ArgumentCollection objects to an "Arguments" element in the semantic model namespace. All
 * reading and writing come from CollectionSurrogate. Each child element is read by the surrogate
 * registered under its element name and cast to Expression. Each item is written by the surrogate
 * found for its runtime type.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class ArgumentCollectionSurrogate : CollectionSurrogate<SemanticModel, Expression>
    {
        /// <summary>
        /// The wrapper element name, returned through ElementName for both reading and writing.
        /// </summary>
        private const string ArgumentsElement = "Arguments";

        public ArgumentCollectionSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }

        protected internal override Type ObjectType
        {
            get { return typeof(ArgumentCollection); }
        }

        protected internal override string ElementName
        {
            get { return ArgumentsElement; }
        }

        protected override XmlNamespace XmlNamespace
        {
            get { return XmlNamespace.SemanticModelNamespace; }
        }
    }
}
