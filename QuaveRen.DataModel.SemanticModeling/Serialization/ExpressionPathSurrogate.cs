/*
 * Maps the ExpressionPath type to a Path element in the semantic model namespace holding
 * RolePathItem entries, leaving item reading and writing to CollectionSurrogate;
 * ExpressionSurrogate reaches it through the path's runtime type.
 */
using System;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.DataModel.SemanticModeling.Serialization
{
	internal class ExpressionPathSurrogate : CollectionSurrogate<SemanticModel, RolePathItem>
	{
		private const string PathElement = "Path";

		#region Constructors

		public ExpressionPathSurrogate(SerializationManager<SemanticModel> serializationManager)
			: base(serializationManager) {}

		#endregion

		protected internal override Type ObjectType
		{
			get { return typeof(ExpressionPath); }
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
