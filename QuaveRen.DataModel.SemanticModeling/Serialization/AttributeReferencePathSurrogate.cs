/*
 * Maps AttributeReferencePath objects to a "Path" element. CollectionSurrogate does the work: each
 * child element becomes a RolePathItem through the surrogate for its element name. An empty path
 * writes no element at all.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
    internal class AttributeReferencePathSurrogate : CollectionSurrogate<SemanticModel, RolePathItem>
    {
        /// <summary>
        /// Must match the name AttributeReferenceSurrogate switches on when it reads a reference.
        /// </summary>
        private const string PathElement = "Path";

        public AttributeReferencePathSurrogate(SerializationManager<SemanticModel> serializationManager)
            : base(serializationManager)
        {
        }

        protected internal override Type ObjectType
        {
            get { return typeof(AttributeReferencePath); }
        }

        protected internal override string ElementName
        {
            get { return PathElement; }
        }

        protected override XmlNamespace XmlNamespace
        {
            get { return XmlNamespace.SemanticModelNamespace; }
        }
    }
}
