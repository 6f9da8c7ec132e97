/*
 * Each unit description keeps the bindings it was made with, and on Apply looks up the view items
 * they name and adds matching items to the model. An entity unit finds a table by its one binding
 * and adds an entity made from it. An attribute unit reaches its column through its entity's own
 * model and table binding, so that entity must already be bound to a table of a relational view. A
 * role pair unit finds the relation named by its first binding and adds one role to each entity.
 * Each failed lookup throws GenerationException before anything is added to the model.
 */
using System;
using System.Linq;
using QuaveRen.DataModel.RelationalProvider.Definition;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;

namespace QuaveRen.DataModel.RelationalProvider.Generation.SemanticModelTools
{
    /// <summary>
    /// Base of the units a semantic model is generated from.
    /// </summary>
    public abstract class SemanticModelUnitDescription : ISemanticModelUnitDescription
    {
        /// <summary>
        /// Kept in the order the constructor got them: entity and attribute units read index 0, and
        /// role pairs read 0 and 1.
        /// </summary>
        private readonly Binding[] _bindings;

        protected SemanticModelUnitDescription(params Binding[] bindings)
        {
            // A single null element rejects the whole unit, so Apply can read any binding's Name
            // without a null check.
            if (bindings.Any(x => x == null))
            {
                throw new ArgumentNullException("bindings");
            }

            // The array is stored, not copied, and Bindings hands out this same array.
            _bindings = bindings;
        }

        public Binding[] Bindings
        {
            get { return _bindings; }
        }

        /// <summary>
        /// Adds the unit to the model.
        /// </summary>
        internal abstract void Apply(SemanticModel semanticModel);

        /// <summary>
        /// Throws instead of returning null, so every Apply can use the view directly.
        /// </summary>
        internal static RelationalDataSourceView GetView(SemanticModel semanticModel)
        {
            var view = semanticModel.DataSourceView as RelationalDataSourceView;
            if (view == null)
            {
                throw new GenerationException("The semantic model has no relational data source view.");
            }

            return view;
        }
    }

    /// <summary>
    /// An entity bound to a table of the view.
    /// </summary>
    public class EntityDescription : SemanticModelUnitDescription
    {
        public EntityDescription(Binding tableBinding)
            : base(tableBinding)
        {
        }

        internal override void Apply(SemanticModel semanticModel)
        {
            // Only the binding's name is looked up; its binding type is not checked here.
            var table = GetView(semanticModel).Tables.Find(Bindings[0].Name);
            if (table == null)
            {
                throw new GenerationException(string.Format("The data source view has no table '{0}'.", Bindings[0].Name));
            }

            semanticModel.Entities.Add(ModelGeneration.CreateEntity(table));
        }
    }

    /// <summary>
    /// An attribute of an entity bound to a column of the entity's table.
    /// </summary>
    public class AttributeDescription : SemanticModelUnitDescription
    {
        public AttributeDescription(Entity entity, Binding columnBinding)
            : base(columnBinding)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            Entity = entity;
        }

        public Entity Entity { get; private set; }

        internal override void Apply(SemanticModel semanticModel)
        {
            // GetTable gives null when the entity has no model, no relational view or no table
            // binding, and each of these ends in the missing-column error below.
            var table = ModelGeneration.GetTable(Entity);
            var column = table == null ? null : table.Columns.Find(Bindings[0].Name);
            if (column == null)
            {
                throw new GenerationException(string.Format("The table of the entity '{0}' has no column '{1}'.", Entity.Name, Bindings[0].Name));
            }

            var attribute = ModelGeneration.CreateAttribute(column);
            // The data type comes from the column's CLR type through GetDataType, so a column of
            // an unmapped type gives Unknown and is refused here rather than added.
            if (attribute.DataType == DataType.Unknown)
            {
                throw new GenerationException(string.Format("The column '{0}' has a type of no attribute data type ({1}).", column.Name, column.Type));
            }

            // The predicate skips the new attribute itself, and the entity is searched while the
            // attribute is not yet in Fields. If "Name" is already taken, the attribute becomes
            // "Name 2".
            attribute.Name = ModelGeneration.Unique(attribute.Name, x => ModelGeneration.IsFieldNameTaken(Entity, attribute, x));
            Entity.Fields.Add(attribute);
        }
    }

    /// <summary>
    /// The two roles of a relation: one on the source entity with the first binding, one on the
    /// destination entity with the second.
    /// </summary>
    public class RolePairDescription : SemanticModelUnitDescription
    {
        public RolePairDescription(Entity source, Binding sourceBinding, Entity destination, Binding destinationBinding)
            : base(sourceBinding, destinationBinding)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            if (destination == null)
            {
                throw new ArgumentNullException("destination");
            }

            Source = source;
            Destination = destination;
        }

        public Entity Source { get; private set; }

        public Entity Destination { get; private set; }

        internal override void Apply(SemanticModel semanticModel)
        {
            // Only the first binding's relation is looked up; the second binding is passed on
            // unchecked.
            var relation = GetView(semanticModel).Relations.Find(Bindings[0].Name);
            if (relation == null)
            {
                throw new GenerationException(string.Format("The data source view has no relation '{0}'.", Bindings[0].Name));
            }

            // The source-side role is OptionalOne when any source column is nullable, such as a
            // nullable foreign key, and One otherwise; the destination role is always
            // OptionalMany.
            ModelGeneration.CreateRolePair(Source, Bindings[0], Destination, Bindings[1], relation.SourceColumns.Any(x => x.IsNullable));
        }
    }
}
