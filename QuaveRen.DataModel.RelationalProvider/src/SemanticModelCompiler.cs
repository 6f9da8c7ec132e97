/*
 * Checks a model against its view and gathers every problem as an Error in one list rather than
 * stopping at the first. With no view, or a view that is not relational, Compile returns a single
 * error. Otherwise each entity's table is looked up once and passed down to the checks of its
 * attributes, their nested variations and its roles. If that table cannot be found, those checks
 * fall back to checking only binding kinds and whether relations exist. Expressions of calculated
 * attributes are walked recursively through function arguments, and most errors go through Add,
 * which appends the item they concern.
 */
using System.Collections.Generic;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.DataModel.RelationalProvider
{
    /// <summary>
    /// Checks a semantic model against its relational data source view: entities must be bound
    /// to tables of the view, attributes to columns of their entity's table (or be calculated),
    /// roles to relations that have their entity's table at the end their binding does not name; expressions must be complete.
    /// </summary>
    internal sealed class SemanticModelCompiler
    {
        /// <summary>
        /// The code of errors that have no standard error code.
        /// </summary>
        private const int NoStandardCode = -1;

        private readonly SemanticModel _model;
        /// <summary>
        /// Compile never clears this list, so a second call on the same instance adds its errors
        /// after the first call's.
        /// </summary>
        private readonly List<Error> _errors = new List<Error>();

        public SemanticModelCompiler(SemanticModel model)
        {
            _model = model;
        }

        public IEnumerable<Error> Compile()
        {
            // Nothing else can be checked without a view, so this is the only error returned.
            if (_model.DataSourceView == null)
            {
                Add(Error.StandardErrorCode.NullDataSourceViewInSemanticModel, ErrorMessages.NullDataSourceViewInSemanticModel, null);
                return _errors;
            }

            var view = _model.DataSourceView as RelationalDataSourceView;
            if (view == null)
            {
                // Added directly rather than through Add, since there is no standard code; the
                // view's type fills the {0} of the message.
                _errors.Add(new Error(ErrorLevel.Error, NoStandardCode, "The data source view of type {0} is not relational.", _model.DataSourceView.GetType()));
                return _errors;
            }

            // Reported, but the entity checks still run.
            if (view.DataSources.Count == 0)
            {
                _errors.Add(new Error(ErrorLevel.Error, NoStandardCode, ErrorMessages.ThereIsNoDataSourceInSemanticModel));
            }

            foreach (var entity in _model.Entities)
            {
                CheckEntity(view, entity);
            }

            return _errors;
        }

        private void CheckEntity(RelationalDataSourceView view, Entity entity)
        {
            // A null binding, a binding that is not a table binding, or an unknown name all give
            // null. Describe then prints "no binding" for a null binding, or the binding's type
            // and name.
            var table = entity.Binding is TableBinding ? view.Tables.Find(entity.Binding.Name) : null;
            if (table == null)
            {
                Add(Error.StandardErrorCode.UnresolvedEntityBinding, ErrorMessages.UnresolvedEntityBinding, Describe(entity.Name, entity.Binding));
            }

            // Only a warning: an entity with no identifying attributes is still checked in full.
            if (entity.IdentifyingAttributes.Count == 0)
            {
                _errors.Add(new Error(ErrorLevel.Warning, (int)Error.StandardErrorCode.EmptyIdentifyingAttributes, ErrorMessages.EmptyIdentifyingAttributes + " ({0})", entity.Name));
            }

            foreach (var attribute in entity.Attributes)
            {
                CheckAttribute(table, entity, attribute);
            }

            foreach (var role in entity.Roles)
            {
                var relation = role.Binding is RelationBinding ? view.Relations.Find(role.Binding.Name) : null;
                // The binding names the end the role leads to; the entity sits at the other end.
                var ownTable = relation == null ? null
                    : ((RelationBinding)role.Binding).RelationEnd == RelationEnd.Source ? relation.DestinationTable : relation.SourceTable;
                // With an unresolved table only the relation's existence is checked. Example: a
                // role bound to relation R with end Source passes only if the entity's table is
                // R's destination table.
                if (relation == null || (table != null && ownTable != table))
                {
                    Add(Error.StandardErrorCode.UnresolvedRoleBinding, ErrorMessages.UnresolvedRoleBinding, Describe(entity.Name + "." + role.Name, role.Binding));
                }

                // Checked apart from the binding, so one role can add both errors.
                if (role.RelatedRole == null)
                {
                    Add(Error.StandardErrorCode.NullRelatedRole, ErrorMessages.NullRelatedRole, entity.Name + "." + role.Name);
                }
            }
        }

        private void CheckAttribute(Table table, Entity entity, Attribute attribute)
        {
            // An expression takes the place of a binding, so a calculated attribute's binding is
            // not checked at all.
            if (attribute.Expression != null)
            {
                CheckExpression(entity.Name + "." + attribute.Name, attribute.Expression);
            }
            else if (!(attribute.Binding is ColumnBinding) || (table != null && table.Columns.Find(attribute.Binding.Name) == null))
            {
                // When the entity's table is unknown, only the binding kind is checked, not the
                // column name.
                Add(Error.StandardErrorCode.UnresolvedAttributeBinding, ErrorMessages.UnresolvedAttributeBinding, Describe(entity.Name + "." + attribute.Name, attribute.Binding));
            }

            // Variations are checked against the same entity table, and the recursion reaches
            // variations of variations.
            foreach (var variation in attribute.Variations)
            {
                CheckAttribute(table, entity, variation);
            }
        }

        private void CheckExpression(string owner, Expression expression)
        {
            // Without a node there is nothing more to walk in this expression.
            var node = expression.Node;
            if (node == null)
            {
                Add(Error.StandardErrorCode.NullExpressionNode, ErrorMessages.NullExpressionNode, owner);
                return;
            }

            var function = node as FunctionNode;
            if (function != null)
            {
                // A null name and an empty name give different codes, and the arguments are walked
                // in either case.
                if (function.FunctionName == null)
                {
                    Add(Error.StandardErrorCode.NullFunctionName, ErrorMessages.NullFunctionName, owner);
                }
                else if (function.FunctionName.Length == 0)
                {
                    Add(Error.StandardErrorCode.EmptyFunctionName, ErrorMessages.EmptyFunctionName, owner);
                }

                foreach (var argument in function.Arguments)
                {
                    // Errors in nested arguments carry the same owner, so they name the attribute
                    // and not the argument.
                    CheckExpression(owner, argument);
                }
            }

            var attributeReference = node as AttributeReferenceNode;
            // A reference counts as complete when either its attribute or its calculated attribute
            // is set.
            if (attributeReference != null && attributeReference.Attribute == null && attributeReference.CalculatedAttribute == null)
            {
                Add(Error.StandardErrorCode.NullAttributeInAttributeReference, ErrorMessages.NullAttributeInAttributeReference, owner);
            }

            var entityReference = node as EntityReferenceNode;
            if (entityReference != null && entityReference.Entity == null)
            {
                Add(Error.StandardErrorCode.NullEntityInEntityReference, ErrorMessages.NullEntityInEntityReference, owner);
            }
        }

        /// <summary>
        /// Adds an error with the standard message followed by the item it is about.
        /// </summary>
        private void Add(Error.StandardErrorCode code, string message, string item)
        {
            // A null item leaves the message unchanged; otherwise " ({0})" is appended and filled
            // with the item, for example "... (Order.Customer: Relation 'R')".
            _errors.Add(item == null
                ? new Error(ErrorLevel.Error, (int)code, message)
                : new Error(ErrorLevel.Error, (int)code, message + " ({0})", item));
        }

        private static string Describe(string item, Binding binding)
        {
            // Example: item "Order" with a table binding named "Orders" gives "Order: Table
            // 'Orders'".
            return binding == null ? item + ": no binding" : item + ": " + binding.Type + " '" + binding.Name + "'";
        }
    }
}
