/*
 * Removes a relation-bound role from a semantic model. Remove first drops the underlying relation
 * from the relational data source view, unless another role of the entity still binds to it. It
 * then removes the paired related role and the identifying attribute whose path passes through
 * this role, and finally the role itself. The order matters because the relation check counts
 * roles still present on the entity.
 */
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management {
	internal static class RoleExtensions {
		public static Relation GetRelation( this Role role ) {
			if( role == null ) {
				return null;
			}
			RelationBinding relationBinding = role.Binding as RelationBinding;
			if( relationBinding == null ) {
				return null;
			}
			// Assumes the model's view is relational; any other view type makes this cast throw.
			var dataSourceView = (RelationalDataSourceView)role.SemanticModel.DataSourceView;
			// Relations are matched by name, so the first one named like the binding is returned,
			// or null if none matches.
			return dataSourceView.Relations.FirstOrDefault( x => x.Name == relationBinding.Name );
		}

		public static void Remove( this Role role ) {
			// Runs while the role is still on its entity, so the shared-binding count below
			// includes this role.
			RemoveRelation( role );
			role.RelatedRole.Entity.Fields.Remove( role.RelatedRole );
			RemoveAttributeRefferencePath( role );
			role.Entity.Fields.Remove( role );
		}

		private static void RemoveRelation( Role role ) {
			var relation = role.GetRelation();
			if( relation == null ) {
				return;
			}

			// Example: if two roles bind relation "R", the count is 2 and the relation stays; if
			// only this role binds it, the count is 1 and the relation is removed.
			int referencedRolesCount = role.Entity.Roles.Count( x => x.Binding.Name == relation.Name );
			if( referencedRolesCount > 1 ) {
				return;
			}

			RelationBinding relationBinding = role.Binding as RelationBinding;
			if( relationBinding == null ) {
				return;
			}

			var dataSourceView = (RelationalDataSourceView)role.SemanticModel.DataSourceView;
			dataSourceView.Relations.Remove( relation );
		}

		private static void RemoveAttributeRefferencePath( Role role ) {
			AttributeReference attributeReference = null;
			foreach( AttributeReference attribute in role.Entity.IdentifyingAttributes ) {
				var path = attribute.Path;
				// Matches by role Id anywhere in the attribute's path, not only at its first step.
				var rolePathItem = path.FirstOrDefault( x => x.RoleId == role.Id );
				if( rolePathItem != null ) {
					attributeReference = attribute;
					// Only the first matching attribute is removed. Breaking before the removal
					// also avoids changing the collection while it is being enumerated.
					break;
				}
			}
			if( attributeReference != null ) {
				role.Entity.IdentifyingAttributes.Remove( attributeReference );
			}
		}
	}
}
