using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;

namespace QuaveRen.Server.Runner.Executing.SemanticModeling
{
    /// <summary>
    /// Класс провайдера моделей данных, внедряющий поиск таблиц, реализующих связи многие ко многим.
    /// </summary>
    public class ManyToManyTableFinder : ISemanticModelGeneratorTool
    {
        /// <summary>
        /// Set to true on every entity hidden as a link table.
        /// </summary>
        internal const string CollapseInRolesPropertyName = "CollapseInRoles";

        /// <summary>
        /// Выполняет поиск таблиц, реализующих связи многие ко многим.
        /// </summary>
        /// <param name="semanticModel">Исходная семантическая модель.</param>
        public void Run(SemanticModel semanticModel)
        {
            RelationalDataSourceView dataSourceView = (RelationalDataSourceView)semanticModel.DataSourceView;
            var relatedEntities = new Dictionary<string, HashSet<Guid>>();
            //Выбираем только сущности, соответствующие таблицам.
            var tableEntities = from e in semanticModel.Entities
                                where e.Binding != null && e.Binding.Type == BindingType.Table
                                select e;
            foreach (var entity in tableEntities)
            {
                // Default aggregate attributes are ignored when deciding whether an entity is a
                // link table.
                var attributes = entity.Attributes.Except(from a in entity.DefaultAggregateAttributes
                                                          select a.Attribute);
                //Если в сущности атрибуты только с типом привязки "Внешний ключ".
                if (!attributes.Any(x => x.Binding == null || x.Binding.Type != BindingType.ForeignKey))
                {
                    // Reached when every remaining attribute is bound to a foreign key. That also
                    // holds when there are no remaining attributes.
                    var table = dataSourceView.Tables.Find(entity.Binding.Name);
                    var columns = attributes.Select(x => table.Columns.Find(x.Binding.Name)).ToList();
                    // Columns of foreign keys that reference a unique constraint are removed. The
                    // table is treated as a link only if no attribute columns remain.
                    foreach (var constraint in table.ForeignKeyConstraints.Where(x => x.UniqueConstraint != null))
                    {
                        foreach (var column in constraint.Columns)
                        {
                            columns.Remove(column);
                        }
                    }
                    if (columns.Count == 0)
                    {
                        // ToArray copies the aggregates so the collection can be changed while
                        // iterating.
                        foreach (var aggregate in entity.DefaultAggregateAttributes.ToArray())
                        {
                            entity.DefaultAggregateAttributes.Remove(aggregate);
                            entity.Fields.Remove(aggregate.Attribute);
                        }
                        entity.Hidden = true;
                        var customProperty = entity.CustomProperties.Find(CollapseInRolesPropertyName);
                        if (customProperty == null)
                        {
                            customProperty = new CustomProperty(CollapseInRolesPropertyName);
                            entity.CustomProperties.Add(customProperty);
                        }
                        customProperty.Value = true;
                        // Each role is renamed to its related entity's collection name. Roles
                        // whose related entity has no collection name keep their name.
                        foreach (var role in entity.Roles)
                        {
                            if (!string.IsNullOrEmpty(role.RelatedEntity.CollectionName))
                            {
                                var roleId = role.Id;
                                var newName = role.RelatedEntity.CollectionName;
                                // relatedEntities maps a name already given to the ids of the
                                // other role targets of the link entities that used it. The role's
                                // own target is excluded.
                                if (relatedEntities.TryGetValue(newName, out var entityIds))
                                {
                                    //Если сущность, соответствующая таблице, попадает в роль с именем, которое уже было дано, то добавляем в имя суффикс
                                    if (entity.Roles.Where(x => x.Id != roleId).Any(x => entityIds.Contains(x.RelatedEntity.Id)))
                                    {
                                        // Example: "Orders" maps to {P} and another role of this
                                        // entity targets P, so the role becomes "Orders (OrderItem)"
                                        // for an entity named OrderItem. The suffixed name is not
                                        // recorded.
                                        newName = $"{role.RelatedEntity.CollectionName} ({entity.Name})";
                                    }
                                    //В остальных случаях добавляем к связанному сущностями идентификатор сущности, чтобы
                                    //удаленная в роль сущность не создавала роль, если получит такое имя
                                    else
                                    {
                                        foreach (var entityId in entity.Roles.Where(x => x.Id != roleId).Select(x => x.RelatedEntity.Id))
                                        {
                                            entityIds.Add(entityId);
                                        }
                                    }
                                }
                                else
                                {
                                    var ids = entity.Roles
                                        .Where(x => x.Id != roleId)
                                        .Select(x => x.RelatedEntity.Id);
                                    relatedEntities.Add(newName, new HashSet<Guid>(ids));
                                }
                                role.Name = newName;
                            }
                        }
                    }
                }
            }
        }
    }
}
