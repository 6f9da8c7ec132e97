/*
 * Finds the relation behind a role, and removes a role from the model together with its related
 * role, an identifying attribute whose path runs through it and, when no other role of the entity
 * uses it, its relation.
 */
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management
{
	internal static class RoleExtensions
	{
		public static Relation GetRelation(this Role role)
		{
			if (role == null)
				return null;

			var roleBinding = role.Binding as RelationBinding;
			if (roleBinding == null)
				return null;

			// Assumes the model's data source view is relational; otherwise the cast throws.
			var relationalDataSourceView = (RelationalDataSourceView)role.SemanticModel.DataSourceView;
			return relationalDataSourceView.Relations.FirstOrDefault(x => x.Name == roleBinding.Name);
		}

		public static void Remove(this Role role)
		{
			// The relation goes first because its sharing check counts the entity's roles, this
			// one included; once the role is removed, that count would no longer see it.
			RemoveRelation(role);
			role.RelatedRole.Entity.Fields.Remove(role.RelatedRole);
			//remove identifying attributes of Role.Entity.IdentifyingAttributes with related path
			RemoveAttributeRefferencePath(role);
			//remove role 
			role.Entity.Fields.Remove(role); 
		}

		private static void RemoveRelation(Role role)
		{
			Relation relation = role.GetRelation();
			if (relation == null)
				return;

			//check if another roles connects to the same relation
			if (role.Entity.Roles.Count(x => x.Binding.Name == relation.Name) > 1)
				return;

			if (!(role.Binding is RelationBinding))
				return;

			//remove relationship
			RelationalDataSourceView relationalView = ((RelationalDataSourceView)role.SemanticModel.DataSourceView);
			relationalView.Relations.Remove(relation);
		}

		private static void RemoveAttributeRefferencePath(Role role)
		{
			AttributeReference matchedAttributeReference = null;
			// Only the first identifying attribute whose path contains this role is removed.
			foreach (AttributeReference attributeReference in role.Entity.IdentifyingAttributes)
			{
				RolePathItem firstRolePathItem = attributeReference.Path.FirstOrDefault(x => x.RoleId == role.Id);
				if (firstRolePathItem != null)
				{
					matchedAttributeReference = attributeReference;
					break;
				}
			}
			if (matchedAttributeReference != null)
			{
				role.Entity.IdentifyingAttributes.Remove(matchedAttributeReference);
			}
		}
	}
}
