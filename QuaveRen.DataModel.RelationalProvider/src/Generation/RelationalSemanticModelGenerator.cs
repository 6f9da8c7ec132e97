using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.DataModel.RelationalProvider.Generation
{
    /// <summary>
    /// Generates semantic models over relational data source views: it adds the entities,
    /// attributes and roles its unit descriptions name, then runs its tools in order.
    /// </summary>
    public class RelationalSemanticModelGenerator : ISemanticModelGenerator
    {
        private readonly Collection<ISemanticModelGeneratorTool> _tools = new Collection<ISemanticModelGeneratorTool>();

        /// <summary>
        /// Initializes a new instance holding the default tools.
        /// </summary>
        public RelationalSemanticModelGenerator()
        {
            foreach (var tool in CreateDefaultTools())
            {
                _tools.Add(tool);
            }
        }

        public ICollection<ISemanticModelGeneratorTool> Tools
        {
            get { return _tools; }
        }

        /// <summary>
        /// The default tools, in the order they run: statistics and attributes first, then roles,
        /// aggregates, lookups and keys, names last.
        /// </summary>
        public static IEnumerable<ISemanticModelGeneratorTool> CreateDefaultTools()
        {
            return new ISemanticModelGeneratorTool[]
            {
                new EntityStatisticsAnalyzer(),
                new AttributeGenerator(),
                new HiddenAttributeGenerator(),
                new AttributeUniquenessAnalyzer(),
                new VariationGenerator(),
                new ExtendedFormatProvider(),
                new RoleGenerator(),
                new EntityAggregateGenerator(),
                new LookupFinder(),
                new IdentifyingAttributeBuilder(),
                new DefaultDetailAttributeBuilder(),
                new EntityNameProvider(),
                new RoleNameProvider(),
                new AttributeNameProvider()
            };
        }

        public SemanticModel Generate(DataSourceView dataSourceView)
        {
            return Generate(dataSourceView, new object[0]);
        }

        /// <summary>
        /// Generates a model with an entity for each table of the view.
        /// </summary>
        /// <param name="restrictions"><see cref="Restriction{TTarget}"/> objects on entities, attributes
        /// or roles; only the items that meet them are made or handled.</param>
        public SemanticModel Generate(DataSourceView dataSourceView, params object[] restrictions)
        {
            var view = dataSourceView as RelationalDataSourceView;
            if (view == null)
            {
                throw new NotSupportedException(string.Format("The data source view of type {0} is not supported.", dataSourceView == null ? "null" : dataSourceView.GetType().ToString()));
            }

            var model = new SemanticModel(view);
            var units = view.Tables.Select(x => (ISemanticModelUnitDescription)new EntityDescription(new TableBinding(x.Name))).ToList();
            return Run(model, units, restrictions ?? new object[0], false);
        }

        /// <summary>
        /// Runs the tools on the whole model.
        /// </summary>
        public SemanticModel Regenerate(SemanticModel semanticModel, params object[] restrictions)
        {
            if (semanticModel == null)
            {
                throw new ArgumentNullException("semanticModel");
            }

            return Run(semanticModel, new ISemanticModelUnitDescription[0], restrictions ?? new object[0], false);
        }

        /// <summary>
        /// Adds the units to the model and runs the tools on the items that were not in the model
        /// before; with no unit, the tools run on the whole model. The model is changed in place
        /// and returned.
        /// </summary>
        public SemanticModel GenerateUnits(SemanticModel semanticModel, IEnumerable<ISemanticModelUnitDescription> unitDescriptions)
        {
            if (semanticModel == null)
            {
                throw new ArgumentNullException("semanticModel");
            }

            var units = (unitDescriptions ?? Enumerable.Empty<ISemanticModelUnitDescription>()).ToList();
            return Run(semanticModel, units, new object[0], units.Count > 0);
        }

        private SemanticModel Run(SemanticModel model, IList<ISemanticModelUnitDescription> units, object[] restrictions, bool newItemsOnly)
        {
            var entityRestrictions = restrictions.OfType<Restriction<Entity>>().ToList();
            var attributeRestrictions = restrictions.OfType<Restriction<Attribute>>().ToList();
            var roleRestrictions = restrictions.OfType<Restriction<Role>>().ToList();
            var removals = new List<Action>();
            try
            {
                if (newItemsOnly)
                {
                    var existing = new HashSet<Guid>(model.Entities.Select(x => x.Id)
                        .Concat(model.Entities.SelectMany(x => x.Fields).Select(x => x.Id)));
                    entityRestrictions.Add(new Matcher<Entity>(x => !existing.Contains(x.Id)));
                    attributeRestrictions.Add(new Matcher<Attribute>(x => !existing.Contains(x.Id)));
                    roleRestrictions.Add(new Matcher<Role>(x => !existing.Contains(x.Id)));
                }

                foreach (var tool in _tools)
                {
                    if (tool is EntityTool)
                    {
                        AddAll(((EntityTool)tool).Entities, entityRestrictions, removals);
                    }
                    else if (tool is AttributeTool)
                    {
                        AddAll(((AttributeTool)tool).Attributes, attributeRestrictions, removals);
                    }
                    else if (tool is RoleTool)
                    {
                        AddAll(((RoleTool)tool).Roles, roleRestrictions, removals);
                    }
                }

                foreach (var unit in units)
                {
                    var description = unit as SemanticModelUnitDescription;
                    if (description == null)
                    {
                        throw new NotSupportedException(string.Format("The unit description of type {0} is not supported.", unit == null ? "null" : unit.GetType().ToString()));
                    }

                    description.Apply(model);
                    var entity = model.Entities.LastOrDefault();
                    if (description is EntityDescription && !restrictions.OfType<Restriction<Entity>>().All(x => x.Matches(entity)))
                    {
                        model.Entities.Remove(entity);
                    }
                }

                foreach (var tool in _tools)
                {
                    tool.Run(model);
                }
            }
            finally
            {
                foreach (var removal in removals)
                {
                    removal();
                }
            }

            return model;
        }

        /// <summary>
        /// Adds restrictions to a tool for one run, keeping how to take them away again.
        /// </summary>
        private static void AddAll<T>(ICollection<Restriction<T>> target, IEnumerable<Restriction<T>> restrictions, List<Action> removals)
        {
            foreach (var restriction in restrictions)
            {
                var item = restriction;
                target.Add(item);
                removals.Add(() => target.Remove(item));
            }
        }

        private sealed class Matcher<T> : Restriction<T>
        {
            private readonly Func<T, bool> _matches;

            public Matcher(Func<T, bool> matches)
            {
                _matches = matches;
            }

            public override bool Matches(T target)
            {
                return _matches(target);
            }
        }
    }
}
