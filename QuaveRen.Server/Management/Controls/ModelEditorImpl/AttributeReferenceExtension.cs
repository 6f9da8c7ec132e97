using System;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
	/// <summary>
	/// Checks whether a stored reference still resolves after the model has been edited.
	/// </summary>
	internal static class AttributeReferenceExtension
	{

		///<summary>
		///Determines whether attribute reference is actual (i.e. has existing entities, attributes and roles).
		///</summary>
		///<param name="attributeReference">Attribute reference to check</param>
		///<returns>Whether attribute reference is actual by applying the prior listed conditions.</returns>
		public static bool IsActual(this AttributeReference attributeReference)
		{
			if (attributeReference == null || attributeReference.Entity == null)
			{
				return false;
			}
			// Every role on the path, and the entity it leads to, must still exist. An empty path
			// passes.
			if (attributeReference.Path.Any(rolePath => rolePath.Role == null || rolePath.Role.RelatedEntity == null))
			{
				return false;
			}
			var attribute = attributeReference.Attribute;
			if (attribute == null || attribute.Entity == null)
			{
				return false;
			}
			// For a variation, the attribute it is based on must also still belong to an entity.
			Attribute varOf = attribute.VariationOf;
			return varOf == null || varOf.Entity != null;
		}
	}
}
