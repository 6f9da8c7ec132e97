using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using Attribute = QuaveRen.DataModel.SemanticModeling.Definition.Attribute;

namespace QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools
{
    /// <summary>
    /// A condition an item must meet to be handled by a semantic model tool.
    /// </summary>
    public abstract class Restriction<TTarget>
    {
        public abstract bool Matches(TTarget target);
    }

    /// <summary>
    /// A tool that handles the entities of a model that meet all its restrictions.
    /// </summary>
    public abstract class EntityTool : ISemanticModelGeneratorTool
    {
        private readonly Collection<Restriction<Entity>> _entities = new Collection<Restriction<Entity>>();

        public ICollection<Restriction<Entity>> Entities
        {
            get { return _entities; }
        }

        public virtual void Run(SemanticModel semanticModel)
        {
            foreach (var entity in semanticModel.Entities.Where(Matches).ToList())
            {
                Process(entity);
            }
        }

        protected bool Matches(Entity entity)
        {
            return _entities.All(x => x.Matches(entity));
        }

        protected abstract void Process(Entity entity);
    }

    /// <summary>
    /// A tool that handles the attributes (not their variations) of a model that meet all its
    /// restrictions.
    /// </summary>
    public abstract class AttributeTool : ISemanticModelGeneratorTool
    {
        private readonly Collection<Restriction<Attribute>> _attributes = new Collection<Restriction<Attribute>>();

        public ICollection<Restriction<Attribute>> Attributes
        {
            get { return _attributes; }
        }

        public void Run(SemanticModel semanticModel)
        {
            foreach (var entity in semanticModel.Entities.ToList())
            {
                foreach (var attribute in entity.Attributes.Where(x => _attributes.All(r => r.Matches(x))).ToList())
                {
                    Process(attribute);
                }
            }
        }

        protected abstract void Process(Attribute attribute);
    }

    /// <summary>
    /// A tool that handles the roles of a model that meet all its restrictions.
    /// </summary>
    public abstract class RoleTool : ISemanticModelGeneratorTool
    {
        private readonly Collection<Restriction<Role>> _roles = new Collection<Restriction<Role>>();

        public ICollection<Restriction<Role>> Roles
        {
            get { return _roles; }
        }

        public void Run(SemanticModel semanticModel)
        {
            foreach (var entity in semanticModel.Entities.ToList())
            {
                foreach (var role in entity.Roles.Where(x => _roles.All(r => r.Matches(x))).ToList())
                {
                    Process(role);
                }
            }
        }

        protected abstract void Process(Role role);
    }

    /// <summary>
    /// The kinds of the date variations of a date attribute (kept in its "DateTimeVariationType"
    /// custom property).
    /// </summary>
    public enum DateTimeVariationType
    {
        ExactDateTime,
        Date,
        Day,
        Week,
        Month,
        MonthName,
        Quarter,
        QuarterNumber,
        Year,
        Epoch,
        Era,
        TimePeriod,
        Custom
    }
}
