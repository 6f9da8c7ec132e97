/*
 * Extension methods narrow which entities, roles or attributes a semantic model generator
 * processes. Each wraps a predicate in a FuncRestriction and adds that one object to the
 * restriction list of every tool of the matching kind already in generator.Tools. Tools added
 * afterwards get no restriction, so call these after the tool set is final, for example after
 * CreateSemanticModelGenerator.
 */
using System;

using QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;

using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.DataModel.SemanticModeling.Definition;

namespace QuaveRen.Server.Management.Servicing
{
    internal static class SemanticModelGenerationExtensions
    {
        private sealed class FuncRestriction<TTarget>
            : Restriction<TTarget>
        {
            private readonly Func<TTarget, bool> _restriction;

            /// <summary>
            /// A null predicate throws here, before any tool is touched, so a failed call leaves
            /// the generator unchanged.
            /// </summary>
            public FuncRestriction(Func<TTarget, bool> restriction)
            {
                if (restriction == null)
                    throw new ArgumentNullException("restriction");

                _restriction = restriction;
            }

            /// <summary>
            /// Matches simply forwards to the predicate; with x =&gt; x.Name == "Order", an entity
            /// named "Order" matches and all others do not.
            /// </summary>
            public override bool Matches(TTarget target)
            {
                return _restriction(target);
            }
        }

        public static void RestrictEntities(this ISemanticModelGenerator generator, Func<Entity, bool> restriction)
        {
            var funcRestriction = new FuncRestriction<Entity>(restriction);
            // Tools that are not EntityTool are skipped; if none match, the call has no effect.
            foreach (var entityTool in generator.Tools)
            {
                var entityGenerator = entityTool as EntityTool;
                if (entityGenerator != null)
                {
                    // The same restriction instance is shared by all matching tools, so it is
                    // created once per call.
                    entityGenerator.Entities.Add(funcRestriction);
                }
            }
        }

        public static void RestrictRoles(this ISemanticModelGenerator generator, Func<Role, bool> restriction)
        {
            var funcRestriction = new FuncRestriction<Role>(restriction);
            foreach (var roleTool in generator.Tools)
            {
                var roleGenerator = roleTool as RoleTool;
                if (roleGenerator != null)
                {
                    roleGenerator.Roles.Add(funcRestriction);
                }
            }
        }

        public static void RestrictAttributes(this ISemanticModelGenerator generator, Func<DataModel.SemanticModeling.Definition.Attribute, bool> restriction)
        {
            var funcRestriction = new FuncRestriction<DataModel.SemanticModeling.Definition.Attribute>(restriction);
            foreach (var attributeTool in generator.Tools)
            {
                var attributeGenerator = attributeTool as AttributeTool;
                if (attributeGenerator != null)
                {
                    attributeGenerator.Attributes.Add(funcRestriction);
                }
            }
        }
    }
}
