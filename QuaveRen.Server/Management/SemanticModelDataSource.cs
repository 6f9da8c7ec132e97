using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation;
using SemanticModelTools = QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;
using QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;
using QuaveRen.Server.Management.Controls.ModelEditorImpl;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Management.Data;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;
using TableType = QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition.TableType;

namespace QuaveRen.Server.Management {

    /// <summary>
    /// This class provides methods of semantic model getting and modifying
    /// </summary>
    internal static class SemanticModelDataSource {

        /// <summary>
        /// This method returns the attribute list of specified entity.
        /// </summary>
        /// <param name="entity">The entity to get the attributes of.</param>
        /// <param name="aggregatesOnly">Load only aggregate attributes.</param>
        /// <returns>An <see cref="ICollection{T}"/> customizable <see cref="Attribute"/> collection.</returns>
        public static ICollection<Attribute> SelectAttributes(Entity entity, bool aggregatesOnly) {
            if (entity == null) {
                // A null entity yields an empty collection rather than an exception, so callers
                // can bind the result directly.
                return new Attribute[0];
            }
            // Only attributes that are aggregates themselves or have at least one aggregate
            // variation pass the filter when aggregatesOnly is set; the result is always a fresh
            // array sorted by name, so callers may modify it without touching the entity.
            var attributes = aggregatesOnly ? entity.Attributes.Where(x => x.IsAggregate || x.Variations.Any(y => y.IsAggregate)) : entity.Attributes;
            return attributes.OrderBy(x => x.Name).ToArray();
        }

        /// <summary>
        /// This method inserts relation between two entities into semantic model.
        /// </summary>
        /// <param name="model">Semantic model.</param>
        /// <param name="entityId1">First entity identifier.</param>
        /// <param name="entityId2">Second entity identifier.</param>
        /// <param name="relationName">Relation name.</param>
        /// <param name="name">Role name.</param>
        /// <param name="description">Description.</param>
        public static SemanticModel InsertRole(SemanticModel model, string entityId1, string entityId2, string relationName, string name, string description) {
            if (model == null) {
                throw new ArgumentNullException("model");
            }
            if (string.IsNullOrEmpty(entityId1)) {
                throw new ArgumentException("The entity ID should not be null or empty.", "entityId1");
            }
            if (string.IsNullOrEmpty(entityId2)) {
                throw new ArgumentException("The entity ID should not be null or empty.", "entityId2");
            }
            if (string.IsNullOrEmpty(relationName)) {
                throw new ArgumentException("The relation name should not be null or empty.", "relationName");
            }    
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentException("The relation name should be specified.", "name");
            }

            var dataSourceView = (RelationalDataSourceView) model.DataSourceView;
            var generator = ServiceFactory.Get<IGeneratorFactory>().CreateSemanticModelGenerator(dataSourceView, GeneratorScope.Role);
            var sourceEntity = model.FindItem<Entity>(new Guid(entityId1));
            var destinationEntity = model.FindItem<Entity>(new Guid(entityId2));
            var sourceTable = dataSourceView.Tables.Find(sourceEntity.Binding.Name);
            var destinationTable = dataSourceView.Tables.Find(destinationEntity.Binding.Name);
            var relation = dataSourceView.Relations.Find(relationName);
            // The relation may run either way between the two tables; it is rejected only when
            // neither the given order nor the swapped order matches its source and destination
            // tables.
            if (relation.SourceTable != sourceTable || relation.DestinationTable != destinationTable) {
                if (relation.SourceTable != destinationTable || relation.DestinationTable != sourceTable) {
                    throw new InvalidOperationException("The specified entities doesn't match the specified relation.");
                }
            }

            var factory = ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(dataSourceView);
            // The source side of the role pair is always the entity bound to the relation's source
            // table, whichever order the entity IDs were passed in.
            var source = relation.SourceTable == sourceTable ? sourceEntity : destinationEntity;
            var firstToSecondBinding = factory.CreateBinding(relation, RelationEnd.End2);
            // The destination is picked by the reverse test, so for a relation whose tables are
            // swapped relative to the arguments, source and destination still come out opposite
            // each other.
            var destination = relation.SourceTable == destinationTable ? sourceEntity : destinationEntity;
            var secondToFirstBinding = factory.CreateBinding(relation, RelationEnd.End1);
            // The generator may only touch the two entities of the relation, so no other part of
            // the model is regenerated.
            generator.RestrictEntities(e => e == source || e == destination);
            var existingRoles = source.Roles.ToList();
            existingRoles.AddRange(destination.Roles);
            // Using hash-set to avoid linear search.
            var existingRoleSet = new HashSet<Role>(existingRoles, new RoleIdEqualityComparer());
            // The set of role IDs taken before generation is what marks a role as new afterwards;
            // it must be built before GenerateUnits runs.
            generator.RestrictRoles(r => !existingRoleSet.Contains(r));
            var generatedModel = generator.GenerateUnits(model, new SemanticModelTools.RolePairDescription(source, firstToSecondBinding, destination, secondToFirstBinding));
            // We should find source entity and new role in the updated model.
            var role = sourceEntity.Roles.First(r => !existingRoleSet.Contains(r));
            role.Name = name;
            role.Description = description;
            return generatedModel;
        }

        /// <summary>
        /// This method inserts attribute into semantic model.
        /// </summary>
        /// <param name="model">Semantic model.</param>
        /// <param name="entityId">Entity ID.</param>
        /// <param name="binding">Attribute binding.</param>
        /// <param name="name">Attribute name.</param>
        /// <param name="description">Description.</param>
        public static SemanticModel InsertAttribute(SemanticModel model, string entityId, string binding, string name, string description) {
            if (model == null) {
                throw new ArgumentNullException("model");
            }
            if (string.IsNullOrEmpty(entityId)) {
                throw new ArgumentException("The entity ID should not be null or empty.", "entityId");
            }
            if (string.IsNullOrEmpty(binding)) {
                throw new ArgumentException("The column ID should not be null or empty.", "binding");
            }
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentException("The attribute name should be specified.", "name");
            }

            var dataSourceView = (RelationalDataSourceView) model.DataSourceView;
            var entity = model.FindItem<Entity>(new Guid(entityId));
            // Using hash-set to avoid linear search.
            var existingAttributes = new HashSet<Attribute>(entity.Attributes, new AttributeIdEqualityComparer());
            var table = dataSourceView.Tables.Find(entity.Binding.Name);
            var column = table.Columns.Find(binding);
            var generator = ServiceFactory.Get<IGeneratorFactory>().CreateSemanticModelGenerator(dataSourceView, GeneratorScope.Attribute);
            generator.RestrictEntities(e => e == entity);
            generator.RestrictAttributes(a => !existingAttributes.Contains(a));
            var factory = ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(dataSourceView);
            SemanticModel result;
            try {
                // Generation runs against the entity's own model, which is the one passed in as
                // model when the entity was found there.
                result = generator.GenerateUnits(entity.SemanticModel, new SemanticModelTools.AttributeDescription(entity, factory.CreateBinding(column)));
            }
            catch (GenerationException ex) {
                // The generator's message is kept and prefixed with the attribute name so the
                // caller sees which column failed.
                throw new Exception(string.Format("Cannot add attribute {0}. {1}", name, ex.Message), ex);
            }

            // Unlike InsertRole, the entity is looked up again in the returned model, so the name
            // and description land on the entity in the result even if the generator produced new
            // objects.
            var resultEntity = result.FindItem<Entity>(new Guid(entityId));
            // We should find target entity and new attribute in the updated model.
            var newAttribute = resultEntity.Attributes.First(a => !existingAttributes.Contains(a));
            newAttribute.Name = name;
            newAttribute.Description = description;
            return result;
        }

        /// <summary>
        /// Adds an attribute to the target entity that refers to an existing attribute through a
        /// chain of roles, copying its type, formatting and value selection. The attribute ID must
        /// be a GUID; a non-GUID throws ArgumentException.
        /// </summary>
        public static SemanticModel InsertAttribute(SemanticModel model, string entityId, IEnumerable<string> roleIds, string attributeId, string name, string description) {
            if (model == null) {
                throw new ArgumentNullException("model");
            }
            if (string.IsNullOrEmpty(entityId)) {
                throw new ArgumentException("The entity ID should be specified.", "entityId");
            }
            if (roleIds == null) {
                throw new ArgumentNullException("roleIds", "The path is not specified.");
            }
            if (string.IsNullOrEmpty(attributeId)) {
                throw new ArgumentException("The attribute ID should be specified.", "attributeId");
            }
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentException("The attribute name should be specified.", "name");
            }
            var targetEntity = ResolveItem<Entity>(model, entityId);
            var existingAttribute = ResolveItem<Attribute>(model, attributeId);
            var expression = CreateAttributeReferenceExpression(targetEntity, existingAttribute, roleIds);
            var newAttribute = new Attribute(name);
            newAttribute.DataType = existingAttribute.DataType;
            // A non-nullable source becomes nullable when the path passes through a ZeroOrMore
            // role, because the related row may be missing.
            newAttribute.Nullable = IsNullable(existingAttribute.Nullable, expression.Path);
            newAttribute.IsAggregate = existingAttribute.IsAggregate;
            newAttribute.Alignment = existingAttribute.Alignment;
            newAttribute.DataCulture = existingAttribute.DataCulture;
            newAttribute.Description = description;
            newAttribute.Expression = expression;
            newAttribute.Format = existingAttribute.Format;
            newAttribute.ValueSelection = existingAttribute.ValueSelection;
            targetEntity.Fields.Add(newAttribute);

            // If the source attribute is not a variation - generate variations for the new attribute.
            if (existingAttribute.VariationOf == null) {
                model = GenerateVariations(model, newAttribute);
                // Get format from the source variations.
                foreach (var variation in newAttribute.Variations.ToArray()) {
                    // A generated variation is kept only when the source attribute has a variation
                    // with a matching expression shape, so the new attribute never offers a
                    // variation the source lacks.
                    var sourceVariation = FindSourceVariation(existingAttribute, variation);
                    if (sourceVariation != null) {
                        // We found the source variation, update the format.
                        variation.Format = sourceVariation.Format;
                    } else {
                        // Such variation doesn't exist - we skip it.
                        newAttribute.Variations.Remove(variation);
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// Creates reference expression of the specified attribute using role path.
        /// </summary>
        /// <param name="baseEntity">Semantic model entity to start resolving path from.</param>
        /// <param name="attribute">Target attribute.</param>
        /// <param name="roleIds">List of roles IDs.</param>
        /// <returns>Reference expression of the specified attribute using role path.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="baseEntity"/>, <paramref name="roleIds"/> is null.</exception>
        /// <exception cref="System.Exception">The path is incomplete or invalid.</exception>
        public static Expression CreateAttributeReferenceExpression(Entity baseEntity, Attribute attribute, IEnumerable<string> roleIds) {
            if (baseEntity == null) {
                throw new ArgumentNullException("baseEntity");
            }
            if (attribute == null) {
                throw new ArgumentNullException("attribute");
            }
            if (roleIds == null) {
                throw new ArgumentNullException("roleIds");
            }
            var expression = new Expression(attribute.Name, new AttributeReferenceNode(attribute));
            Entity targetEntity;
            var path = ResolveRolePath(baseEntity, roleIds, out targetEntity);
            // The attribute must be a field of the entity the path ends at, either directly or
            // through the attribute it is a variation of; otherwise the path does not lead to it.
            if (!targetEntity.Fields.Contains(attribute) && !targetEntity.Fields.Contains(attribute.VariationOf)) {
                throw new Exception("The path is incomplete or incorrect.");
            }
            // The expression starts with an empty path and receives the resolved roles in order,
            // from the base entity outwards.
            expression.Path.AddRange(path);
            return expression;
        }

        /// <summary>
        /// Resolves role path against specified entity.
        /// </summary>
        /// <param name="baseEntity">Semantic model entity to start resolving path from.</param>
        /// <param name="roleIds">Collection of role identifiers.</param>
        /// <param name="targetEntity">Resolved entity - path target.</param>
        /// <returns>Role path.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="baseEntity" />, <paramref name="roleIds" /> parameter is null.</exception>
        /// <exception cref="Exception">Cannot resolve path.</exception>
        public static IEnumerable<RolePathItem> ResolveRolePath(Entity baseEntity, IEnumerable<string> roleIds, out Entity targetEntity) {
            if (baseEntity == null) {
                throw new ArgumentNullException("baseEntity");
            }
            if (roleIds == null) {
                throw new ArgumentNullException("roleIds");
            }
            targetEntity = baseEntity;
            // Only roles with cardinality ZeroOrMore or One may appear in a path; any other
            // cardinality is rejected as an incorrect role.
            Func<Role, bool> roleSelector = role =>
                role.Cardinality == Cardinality.ZeroOrMore || role.Cardinality == Cardinality.One;
            var result = new List<RolePathItem>();
            // An empty role list is valid: the path is empty and the target entity is the base
            // entity itself.
            foreach (var roleId in roleIds) {
                Guid id;
                if (!TryParse(roleId, out id)) {
                    throw new Exception("The role path contains incorrect role ID.");
                }
                var role = targetEntity.Fields.Find(id) as Role;
                if (role == null || !roleSelector(role)) {
                    throw new Exception("The role path contains incorrect role.");
                }
                result.Add(new RolePathItem(role));
                // Each role is searched among the fields of the entity reached so far, so role IDs
                // must be given in walking order. For example, with roles A then B, B must be a
                // field of A's related entity.
                targetEntity = role.RelatedEntity;
            }
            return result;
        }

        private static bool IsNullable(bool nullable, IEnumerable<RolePathItem> path) {
            // Only a false nullable can be widened; a true value passes through unchanged, as does
            // a null path.
            if (path != null && !nullable) {
                if (path.Any(pathItem => pathItem.Role.Cardinality == Cardinality.ZeroOrMore)) {
                    return true;
                }
            }
            return nullable;
        }

        private static Attribute FindSourceVariation(Attribute attribute, Attribute variation) {
            return attribute.Variations.FirstOrDefault(x => SimilarExpressionComparer.IsEqual(x.Expression, variation.Expression));
        }

        /// <summary>
        /// This method removes the specified attribute from the model.
        /// </summary>
        /// <param name="entity">The attribute's entity.</param>
        /// <param name="attributeId">Identifier of the attribute.</param>
        public static void DeleteAttribute(Entity entity, Guid attributeId) {
            var attribute = entity.SemanticModel.FindItem<Attribute>(attributeId);
            // A variation is not removed directly from the entity; it is detached from the
            // attribute it belongs to, and the table view is left untouched.
            if (attribute.VariationOf != null) {
                DeleteVariation(entity, attribute.VariationOf.Id, attributeId);
                return;
            }
            // Remove the column from the DSV only if it is used for nothing else.
            if (IsAttributeShouldBeRemovedFromDsv(entity, attribute)) {
                ColumnsDataSource.DeleteColumn(entity.SemanticModel, entity.Id, attribute.Binding.Name);
            }
            entity.Fields.Remove(attribute);
        }

        private static bool IsAttributeShouldBeRemovedFromDsv(Entity entity, Attribute attribute) {
            // Nothing to do with the aggregates or the attributes without binding.
            if (attribute.IsAggregate || attribute.Binding == null || string.IsNullOrEmpty(attribute.Binding.Name)) {
                return false;
            }
            // Business and wizard views look up attributes, so we never remove columns or tables upon these views.
            var dataSourceView = (RelationalDataSourceView) entity.SemanticModel.DataSourceView;
            var table = dataSourceView.Tables.Find(entity.Binding.Name);
            if (table.Type == TableType.BusinessView || table.Type == TableType.WizardView) {
                return false;
            }
            // Find other entities bound to the same table and check if they have an attribute bound to the same column(DSV).
            var entities = entity.SemanticModel.Entities.Where(x => x.Binding.Name == entity.Binding.Name);
            return !entities.Any(x => x.Attributes.Any(y => y != attribute && y.Binding != null && y.Binding.Name == attribute.Binding.Name));
        }

        public static SemanticModel GenerateVariations(SemanticModel model, Attribute attribute) {
            // Existing variations are cleared first so that the regenerator produces the full set
            // afresh for this attribute only.
            attribute.Variations.Clear();
            var generator = ServiceFactory.Get<IGeneratorFactory>().CreateSemanticModelRegenerator(model.DataSourceView);
            generator.RestrictEntities(x => attribute.Entity == x);
            generator.RestrictAttributes(x => attribute == x);
            return generator.GenerateUnits(model);
        }

        public static void DeleteVariation(Entity entity, Guid attributeId, Guid variationId) {
            var attribute = entity.SemanticModel.FindItem<Attribute>(attributeId);
            var variation = entity.SemanticModel.FindItem<Attribute>(variationId);
            attribute.Variations.Remove(variation);
        }

        /// <summary>
        /// This method inserts entity into semantic model.
        /// </summary>
        /// <param name="model">Semantic model.</param>
        /// <param name="binding">Table binding.</param>
        /// <param name="name">Entity name.</param>
        /// <param name="description">Description.</param>
        public static SemanticModel InsertEntity(SemanticModel model, string binding, string name, string description) {
            if (model == null) {
                throw new ArgumentNullException("model");
            }
            if (string.IsNullOrEmpty(binding)) {
                throw new ArgumentException("The table ID should not be null or empty.", "binding");
            }
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentException("The entity name should be specified.", "name");
            }

            var dataSourceView = (RelationalDataSourceView) model.DataSourceView;
            // Using hash-set to avoid linear search.
            var existingEntities = new HashSet<Entity>(model.Entities, new EntityIdEqualityComparer());
            var bindingFactory = ServiceFactory.Get<IGeneratorFactory>().CreateBindingFactory(dataSourceView);
            var generator = ServiceFactory.Get<IGeneratorFactory>().CreateSemanticModelGenerator(dataSourceView, GeneratorScope.Entity);
            generator.RestrictEntities(entity => !existingEntities.Contains(entity));
            var table = dataSourceView.Tables.Find(binding);
            var result = generator.GenerateUnits(model, new SemanticModelTools.EntityDescription(bindingFactory.CreateBinding(table)));
            // We should find new entity in the updated model.
            var entity = model.Entities.First(e => !existingEntities.Contains(e));
            entity.Name = name;
            entity.Description = description;
            return result;
        }

        /// <summary>
        /// This method removes the specified entity from the model.
        /// </summary>
        /// <param name="entity">The entity to remove.</param>
        public static void RemoveEntity(Entity entity) {
            var dataSourceView = (RelationalDataSourceView) entity.SemanticModel.DataSourceView;
            var table = dataSourceView.Tables.Find(entity.Binding.Name);
            // Find out if this is the last entity, which uses this table. In the this case we are remove table too.
            var entities = entity.SemanticModel.Entities.Where(x => x != entity && x.Binding.Name == entity.Binding.Name);
            if (!entities.Any()) {
                // The relations are copied to an array first because they are removed from the
                // collection being filtered.
                var relations = dataSourceView.Relations.Where(x => x.DestinationTable == table || x.SourceTable == table).ToArray();
                relations.ForEach(r => dataSourceView.Relations.Remove(r));
                dataSourceView.Tables.Remove(table);
            }
            // Remove the opposite roles.
            entity.Roles.Select(x => x.RelatedRole).ToList().ForEach(x => x.Entity.Fields.Remove(x));
            entity.SemanticModel.Entities.Remove(entity);
        }

        /// <summary>
        /// This method updates entity parameters of the specified entity.
        /// </summary>
        /// <param name="model">Semantic model.</param>
        /// <param name="entity">Semantic model entity to update.</param>
        /// <param name="parameters">Entity parameters.</param>
        /// <exception cref="ArgumentNullException"><paramref name="model" />, <paramref name="entity" /> or <paramref name="parameters" /> is null.</exception>
        /// <remarks><para>This method doesn't update expressions.</para></remarks>
        public static bool UpdateEntityParameters(SemanticModel model, Entity entity, IEnumerable<EntityParameter> parameters) {
            if (model == null) {
                throw new ArgumentNullException("model");
            }
            if (entity == null) {
                throw new ArgumentNullException("entity");
            }
            if (parameters == null) {
                throw new ArgumentNullException("parameters");
            }
            // Parameter names must be unique in both the existing and the new set; ToDictionary
            // throws on a duplicate name.
            var existingParameters = entity.Parameters.ToDictionary(x => x.Name);
            var newParameters = parameters.ToDictionary(x => x.Name);
            var changed = false;
            // Each name appearing on either side is visited once: names on both sides are merged
            // field by field, names only in the new set are added, and names only in the existing
            // set are removed.
            foreach (var name in existingParameters.Select(x => x.Key).Union(newParameters.Select(x => x.Key))) {
                EntityParameter existingParameter;
                existingParameters.TryGetValue(name, out existingParameter);
                EntityParameter newParameter;
                var exists = newParameters.TryGetValue(name, out newParameter);
                if (existingParameter != null && exists) {
                    // Expressions are compared by their formatted text, so two distinct objects
                    // that format the same count as equal. Both null count as equal, one null as
                    // different.
                    Func<Expression, Expression, bool> areExpressionsEqual = (expression1, expression2) => {
                        if (!ReferenceEquals(expression1, expression2)) {
                            if (expression1 == null || expression2 == null || !Equals(expression1.Format(), expression2.Format())) {
                                return false;
                            }
                        }
                        return true;
                    };
                    // A property is assigned only when it differs, so the return value reports
                    // true only if something actually changed.
                    Action<Action, bool> setValueOnlyIfChanged = (action, condition) => {
                        if (condition) {
                            action();
                            changed = true;
                        }
                    };
                    setValueOnlyIfChanged(() => existingParameter.Value = newParameter.Value, !areExpressionsEqual(existingParameter.Value, newParameter.Value));
                    setValueOnlyIfChanged(() => existingParameter.DefaultValue = newParameter.DefaultValue, !areExpressionsEqual(existingParameter.DefaultValue, newParameter.DefaultValue));
                    setValueOnlyIfChanged(() => existingParameter.AllowNull = newParameter.AllowNull, existingParameter.AllowNull != newParameter.AllowNull);
                    setValueOnlyIfChanged(() => existingParameter.Prompt = newParameter.Prompt, existingParameter.Prompt != newParameter.Prompt);
                    setValueOnlyIfChanged(() => existingParameter.ValidValues = newParameter.ValidValues, !new ValidValuesEqualityComparer(areExpressionsEqual).Equals(existingParameter.ValidValues, newParameter.ValidValues));
                } else if (existingParameter == null && exists) {
                    // The new parameter object itself is added to the entity, not a copy.
                    entity.Parameters.Add(newParameter);
                    changed = true;
                } else if (existingParameter != null) {
                    entity.Parameters.Remove(existingParameter);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// A field ID that is not a GUID throws ArgumentException; a valid GUID is passed to
        /// FindItem without further checks here.
        /// </summary>
        private static T ResolveItem<T>(SemanticModel model, string fieldId) where T : BindableItem {
            Guid id;
            if (!TryParse(fieldId, out id)) {
                throw new ArgumentException("The field ID is not a GUID.", "fieldId");
            }
            return model.FindItem<T>(id);
        }

        /// <summary>
        /// Any exception from the Guid constructor, including one for a null string, makes this
        /// return false with guid left as Guid.Empty.
        /// </summary>
        private static bool TryParse(string id, out Guid guid) {
            guid = Guid.Empty;
            var result = false;
            try {
                guid = new Guid(id);
                result = true;
            }
            catch (Exception) {
                // Ignore errors.
            }
            return result;
        }

        /// <summary>
        /// This class compares <see cref="Expression"/>s.
        /// </summary>
        private static class SimilarExpressionComparer {

            /// <summary>
            /// This method checks two expressions for simularity.
            /// </summary>
            /// <param name="source">The first expression.</param>
            /// <param name="target">The second expression.</param>
            public static bool IsEqual(Expression source, Expression target) {
                // Identical references, including both null, are equal; exactly one null is not.
                if (source == target) {
                    return true;
                }
                if (source == null || target == null) {
                    return false;
                }
                // Only the root nodes are compared; the expression paths are not considered.
                return IsNodeSimular(source.Node, target.Node);
            }

            private static bool IsNodeSimular(LiteralNode source, LiteralNode target) {
                return source.DataType == target.DataType && source.IsArray == target.IsArray && Compare(source.Value, target.Value);
            }

            private static bool Compare(object x, object y) {
                return ReferenceEquals(x, y) || (x != null && x.Equals(y));
            }

            private static bool IsNodeSimular(FunctionNode source, FunctionNode target) {
                // Function nodes match only with the same name and the same number of arguments,
                // compared pairwise and in order.
                if (source.FunctionName != target.FunctionName || source.Arguments.Count != target.Arguments.Count) {
                    return false;
                }
                for (var i = 0; i < source.Arguments.Count; i++) {
                    var sourceArgument = source.Arguments[i];
                    var targetArgument = target.Arguments[i];
                    if (!IsEqual(sourceArgument, targetArgument)) {
                        return false;
                    }
                }
                return true;
            }

            private static bool IsNodeSimular(ExpressionNode source, ExpressionNode target) {
                if (source is LiteralNode && target is LiteralNode) {
                    return IsNodeSimular(source as LiteralNode, target as LiteralNode);
                }
                if (source is FunctionNode && target is FunctionNode) {
                    return IsNodeSimular(source as FunctionNode, target as FunctionNode);
                }
                // Nodes of any other kind match whenever their runtime types are the same,
                // regardless of their content.
                return source.GetType() == target.GetType();
            }
        }

        /// <summary>
        /// Base equality comparer for <see cref="BindableItem"/> classes.
        /// </summary>
        private class BindableItemIdEqualityComparer : IEqualityComparer<BindableItem> {

            /// <summary>
            /// Determines whether the specified object instances are considered equal.
            /// </summary>
            /// <param name="x">The first object to compare. </param>
            /// <param name="y">The second object to compare. </param>
            /// <returns><c>true</c> if the specified objects are equal; otherwise, <c>false</c>.</returns>
            public bool Equals(BindableItem x, BindableItem y) {
                if (x == null && y == null) {
                    return true;
                }
                if (x == null || y == null) {
                    return false;
                }
                return x.Id == y.Id;
            }

            /// <summary>
            /// Returns a hash code for the specified (<see cref="Entity"/>) object.
            /// </summary>
            /// <param name="obj">The <see cref="Entity"/> for which a hash code is to be returned.</param>
            /// <returns>A hash code for the specified <see cref="Entity"/> object.</returns>
            public int GetHashCode(BindableItem obj) {
                return obj != null ? obj.Id.GetHashCode() : 0;
            }
        }

        /// <summary>
        /// Equality comparer for <see cref="Attribute"/> classes.
        /// </summary>
        private sealed class AttributeIdEqualityComparer : BindableItemIdEqualityComparer, IEqualityComparer<Attribute> {

            /// <summary>
            /// Determines whether the specified object instances are considered equal.
            /// </summary>
            /// <param name="x">The first object to compare. </param>
            /// <param name="y">The second object to compare. </param>
            /// <returns><c>true</c> if the specified objects are equal; otherwise, <c>false</c>.</returns>
            bool IEqualityComparer<Attribute>.Equals(Attribute x, Attribute y) {
                return Equals(x, y);
            }

            /// <summary>
            /// Returns a hash code for the specified (<see cref="Attribute"/>) object.
            /// </summary>
            /// <param name="obj">The <see cref="Attribute"/> for which a hash code is to be returned.</param>
            /// <returns>A hash code for the specified <see cref="Attribute"/> object.</returns>
            int IEqualityComparer<Attribute>.GetHashCode(Attribute obj) {
                return GetHashCode(obj);
            }
        }

        /// <summary>
        /// Equality comparer for <see cref="Entity"/> classes.
        /// </summary>
        private sealed class EntityIdEqualityComparer : BindableItemIdEqualityComparer, IEqualityComparer<Entity> {

            /// <summary>
            /// Determines whether the specified object instances are considered equal.
            /// </summary>
            /// <param name="x">The first object to compare. </param>
            /// <param name="y">The second object to compare. </param>
            /// <returns><c>true</c> if the specified objects are equal; otherwise, <c>false</c>.</returns>
            bool IEqualityComparer<Entity>.Equals(Entity x, Entity y) {
                return Equals(x, y);
            }

            /// <summary>
            /// Returns a hash code for the specified (<see cref="Entity"/>) object.
            /// </summary>
            /// <param name="obj">The <see cref="Entity"/> for which a hash code is to be returned.</param>
            /// <returns>A hash code for the specified <see cref="Entity"/> object.</returns>
            int IEqualityComparer<Entity>.GetHashCode(Entity obj) {
                return GetHashCode(obj);
            }
        }

        /// <summary>
        /// Equality comparer for <see cref="Role"/> classes.
        /// </summary>
        private sealed class RoleIdEqualityComparer : BindableItemIdEqualityComparer, IEqualityComparer<Role> {

            /// <summary>
            /// Determines whether the specified object instances are considered equal.
            /// </summary>
            /// <param name="x">The first object to compare. </param>
            /// <param name="y">The second object to compare. </param>
            /// <returns><c>true</c> if the specified objects are equal; otherwise, <c>false</c>.</returns>
            bool IEqualityComparer<Role>.Equals(Role x, Role y) {
                return Equals(x, y);
            }

            /// <summary>
            /// Returns a hash code for the specified (<see cref="Role"/>) object.
            /// </summary>
            /// <param name="obj">The <see cref="Role"/> for which a hash code is to be returned.</param>
            /// <returns>A hash code for the specified <see cref="Role"/> object.</returns>
            int IEqualityComparer<Role>.GetHashCode(Role obj) {
                return GetHashCode(obj);
            }
        }

        /// <summary>
        /// Compares valid values by lookup reference when both sides have one, otherwise by their
        /// value lists in order.
        /// </summary>
        private sealed class ValidValuesEqualityComparer : IEqualityComparer<ValidValues> {

            private readonly Func<Expression, Expression, bool> _expressionComparer;

            public ValidValuesEqualityComparer(Func<Expression, Expression, bool> expressionComparer) {
                if (expressionComparer == null) {
                    throw new ArgumentNullException("expressionComparer");
                }
                _expressionComparer = expressionComparer;
            }

            public bool Equals(ValidValues x, ValidValues y) {
                if (ReferenceEquals(x, y)) {
                    return true;
                }
                if ((x == null && y != null) || (x != null && y == null)) {
                    return false;
                }
                // When both sides have a lookup reference, only the references decide equality;
                // the value lists are then ignored.
                if (x.LookupReference != null && y.LookupReference != null) {
                    return new LookupReferenceComparer().Equals(x.LookupReference, y.LookupReference);
                }
                if (x.Values != null && y.Values != null) {
                    if (x.Values.Count != y.Values.Count) {
                        return false;
                    }
                    var comparer = new ParameterValueEqualityComparer(_expressionComparer);
                    for (var i = 0; i < x.Values.Count; i++) {
                        var xparam = x.Values[i];
                        var yparam = y.Values[i];
                        if (!comparer.Equals(xparam, yparam)) {
                            return false;
                        }
                    }
                    return true;
                }
                // When one side has a lookup reference and the other only values, or only one side
                // has values, the result is false; only both sides empty count as equal.
                return x.LookupReference == null && y.LookupReference == null && x.Values == null && y.Values == null;
            }

            public int GetHashCode(ValidValues obj) {
                // The hash uses only the reference or the list object itself, so it is not
                // consistent with the content-based Equals; the comparer is only used through
                // Equals here.
                if (obj.LookupReference != null) {
                    return 0x122f3 + obj.LookupReference.GetHashCode();
                }
                if (obj.Values != null) {
                    return 0x122f3 + obj.Values.GetHashCode();
                }
                return 0x122f3;
            }
        }

        private sealed class LookupReferenceComparer : IEqualityComparer<LookupReference> {

            public bool Equals(LookupReference x, LookupReference y) {
                if (ReferenceEquals(x, y)) {
                    return true;
                }
                if ((x == null && y != null) || (x != null && y == null)) {
                    return false;
                }
                // Lookup references match when the base entity ID matches and the attribute
                // references match.
                return x.BaseEntityId == y.BaseEntityId && new AttributeReferenceComparer().Equals(x.Reference, y.Reference);
            }

            public int GetHashCode(LookupReference obj) {
                var result = 0x533f;
                result += obj.BaseEntityId.GetHashCode();
                if (obj.Reference != null) {
                    result += obj.Reference.GetHashCode();
                }
                return result;
            }
        }

        private sealed class AttributeReferenceComparer : IEqualityComparer<AttributeReference> {

            public bool Equals(AttributeReference x, AttributeReference y) {
                if (ReferenceEquals(x, y)) {
                    return true;
                }
                if ((x == null && y != null) || (x != null && y == null)) {
                    return false;
                }
                // We use the short comparision algorithm (*.Id == others.Id) due to the fact that we compare expression part from the source semantic model with the target semantic model.
                // Otherwise, we could compare the serialized structure of attribute reference, but this is a big overhead.
                if (ReferenceEquals(x.Attribute, y.Attribute)) {
                    return true;
                }
                // When both attribute references point at attributes with the same ID, they are
                // equal even if they come from different model instances.
                return x.Attribute.Id == y.Attribute.Id;
            }

            public int GetHashCode(AttributeReference obj) {
                var result = 0x61bb;
                if (obj.Attribute != null) {
                    result += obj.Attribute.GetHashCode();
                }
                if (obj.Entity != null) {
                    result += obj.Entity.GetHashCode();
                }
                if (obj.Path != null) {
                    result += obj.Path.GetHashCode();
                }
                return result;
            }
        }

        private sealed class ParameterValueEqualityComparer : IEqualityComparer<ParameterValue> {

            private readonly Func<Expression, Expression, bool> _expressionComparer;

            public ParameterValueEqualityComparer(Func<Expression, Expression, bool> expressionComparer) {
                if (expressionComparer == null) {
                    throw new ArgumentNullException("expressionComparer");
                }
                _expressionComparer = expressionComparer;
            }

            public bool Equals(ParameterValue x, ParameterValue y) {
                if (ReferenceEquals(x, y)) {
                    return true;
                }
                if ((x == null && y != null) || (x != null && y == null)) {
                    return false;
                }
                // Both the label and the value must match under the supplied expression comparer.
                return _expressionComparer(x.Label, y.Label) && _expressionComparer(x.Value, y.Value);
            }

            public int GetHashCode(ParameterValue obj) {
                var result = 0x92443;
                if (obj.Value != null) {
                    result += obj.Value.GetHashCode();
                }
                if (obj.Label != null) {
                    result += obj.Label.GetHashCode();
                }
                return result;
            }
        }
    }
}
