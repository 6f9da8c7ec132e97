/*
 * Semantic model generator tool that recognizes link entities: table-bound entities whose
 * non-aggregate attributes are all columns covered by foreign keys referencing a unique
 * constraint. Such an entity loses its default aggregate attributes, is hidden and gets
 * CollapseInRoles set to true. Each role is then renamed to its related entity's collection name,
 * with the link entity's name appended when an earlier link entity already used that name for a
 * role paired with the same other entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
namespace QuaveRen.Server.Runner.Executing.SemanticModeling
{
    public class ManyToManyTableFinder : ISemanticModelGeneratorTool
    {
        internal const string CollapseInRolesPropertyName = "CollapseInRoles";

        public void Run(SemanticModel semanticModel)
        {
            var dataSourceView = (RelationalDataSourceView) semanticModel.DataSourceView;
            var relationsDictionary = new Dictionary<string, HashSet<Guid>>();

            foreach (var relatedEntity in semanticModel.Entities.Where(x => x.Binding != null && x.Binding.Type == BindingType.Table))
            {
                // Default aggregate attributes are left out; any remaining attribute bound to
                // something other than a column rules the entity out.
                var notDefaultAggrAttrs = relatedEntity.Attributes.Except(relatedEntity.DefaultAggregateAttributes.Select(x => x.Attribute)).ToList();
                if (notDefaultAggrAttrs.Any(x => x.Binding == null || x.Binding.Type != BindingType.Column))
                    continue;

                var table = dataSourceView.Tables.Find(relatedEntity.Binding.Name);
                var columns = notDefaultAggrAttrs.Select(x => table.Columns.Find(x.Binding.Name)).ToList();

                // Only foreign keys with a UniqueConstraint count; if any attribute column
                // survives their removal, the table holds its own data and is not a link table.
                foreach (var fkConstraint in table.ForeignKeyConstraints.Where(x => x.UniqueConstraint != null))
                {
                    foreach (var column in fkConstraint.Columns)
                    {
                        columns.Remove(column);
                    }
                }

                if (columns.Count != 0)
                    continue;

                foreach (var aggAttr in relatedEntity.DefaultAggregateAttributes.ToArray())
                {
                    relatedEntity.DefaultAggregateAttributes.Remove(aggAttr);
                    relatedEntity.Fields.Remove(aggAttr.Attribute);
                }
                relatedEntity.Hidden = true;

                var customProp = relatedEntity.CustomProperties.Find(CollapseInRolesPropertyName);
                if (customProp == null)
                {
                    customProp = new CustomProperty(CollapseInRolesPropertyName);
                    relatedEntity.CustomProperties.Add(customProp);
                }
                customProp.Value = true;

                foreach (var role in relatedEntity.Roles)
                {
                    if (string.IsNullOrEmpty(role.RelatedEntity.CollectionName))
                        continue;
                    var roleId = role.Id;
                    var relationName = role.RelatedEntity.CollectionName;
                    HashSet<Guid> roleEntityIds;
                    // The map holds, per role name already used, the ids of entities on the other
                    // roles of link entities that used it. Link entity A with roles to Order
                    // (collection Orders) and Product stores Orders → {Product}; a later link
                    // entity B with the same two roles finds Product there and names its role
                    // "Orders (B)".
                    if (relationsDictionary.TryGetValue(relationName, out roleEntityIds))
                    {
                        if (relatedEntity.Roles.Where(x => x.Id != roleId).Any(x => roleEntityIds.Contains(x.RelatedEntity.Id)))
                        {
                            relationName = string.Format("{0} ({1})", role.RelatedEntity.CollectionName, relatedEntity.Name);
                        }
                        else
                        {
                            // No clash: the other roles' entities join the set and the plain
                            // collection name is kept.
                            foreach (var otherRel in relatedEntity.Roles.Where(x => x.Id != roleId).Select(x => x.RelatedEntity.Id))
                            {
                                roleEntityIds.Add(otherRel);
                            }
                        }
                    }
                    else
                    {
                        var otherRels = relatedEntity.Roles.Where(x => x.Id != roleId).Select(x => x.RelatedEntity.Id);
                        relationsDictionary.Add(relationName, new HashSet<Guid>(otherRels));
                    }
                    role.Name = relationName;
                }
            }
        }
    }
}
