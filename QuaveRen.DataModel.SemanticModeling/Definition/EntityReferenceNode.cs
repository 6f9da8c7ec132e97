using System;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents an entity reference of an <see cref="Expression"/>.
    /// </summary>
    public class EntityReferenceNode : ExpressionNode
    {
        private Entity _entity;
        private Guid _entityId;
        private bool _resolveEntity;

        /// <summary>
        /// Initializes a new instance of <see cref="EntityReferenceNode"/>.
        /// </summary>
        public EntityReferenceNode()
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="EntityReferenceNode"/> with the specified <see cref="Entity"/>.
        /// </summary>
        /// <param name="entity">An <see cref="Entity"/> for the instance.</param>
        public EntityReferenceNode(Entity entity)
        {
            // A null entity is rejected; the parameterless constructor is for references that will
            // be resolved later by id.
            if (entity == null) throw new ArgumentNullException("entity");

            _entity = entity;
            // The id is taken now so the reference can be rebuilt by id later.
            _entityId = _entity.Id;
        }

        #region Properties

        /// <summary>
        /// Gets or sets an entity of the node.
        /// </summary>
        /// <value>
        /// An <see cref="Entity"/> that represents an entity of the node.
        /// </value>
        public Entity Entity
        {
            get
            {
                // A pending id is resolved on each read until it succeeds; while resolution fails
                // the getter returns the last entity held, which may be null.
                ResolveEntity();
                return _entity;
            }

            set
            {
                _entity = value;
                _resolveEntity = false;

                // Setting null keeps the old _entityId; any pending lookup is dropped.
                if (_entity != null)
                {
                    _entityId = _entity.Id;
                }
            }
        }

        /// <summary>
        /// Gets the identifier of the entity.
        /// </summary>
        internal Guid EntityId
        {
            get { return _entityId; }
            set
            {
                // Only the id changes here; the entity object is looked up on the next read of
                // Entity.
                _entityId = value;
                _resolveEntity = true;
            }
        }

        #endregion

        /// <summary>
        /// Creates a new <see cref="EntityReferenceNode"/> that is a copy of the current instance.
        /// </summary>
        /// <returns>A new <see cref="EntityReferenceNode"/> that is a copy of the current instance.</returns>
        public override object Clone()
        {
            EntityReferenceNode clone = new EntityReferenceNode();

            // The clone shares the same Entity instance and the same owning Expression as this
            // node; it is a shallow copy.
            clone._entity = _entity;
            clone._entityId = _entityId;
            clone._resolveEntity = _resolveEntity;
            clone.Expression = Expression;

            return clone;
        }

        // Helpers

        private void ResolveEntity()
        {
            if (_resolveEntity)
            {
                // With no model attached, _entity is left as it was and a warning is logged if it
                // is null.
                SemanticModel semanticModel = SemanticModel;
                if (semanticModel != null)
                {
                    // On a model, this lookup replaces _entity even when it returns null, wiping
                    // an entity that was set directly.
                    _entity = SemanticModel.FindItem<Entity>(_entityId);
                }

                if (_entity == null)
                {
                    DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _entityId);
                    return;
                }

                // The flag is cleared only after a successful lookup, so a failed one is retried
                // on the next read.
                _resolveEntity = false;
            }
        }
    }
}
