using System;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents inheritance information of an <see cref="Entity"/>.
    /// </summary>
	public class Inheritance : SemanticModelItem
	{
        private Entity _entity;
		private Entity _inheritsFrom;
        private Guid _inheritsFromId;
        private bool _resolveInheritsFromEntity;
        private Binding _binding;

        /// <summary>
        /// Initializes a new instance of <see cref="Inheritance"/>.
        /// </summary>
        public Inheritance()
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="Inheritance"/> with a specified parent entity and binding.
        /// </summary>
        /// <param name="inheritsFrom">The parent entity.</param>
        /// <param name="binding">The inheritance binding condition.</param>
        public Inheritance(Entity inheritsFrom, Binding binding)
        {
            if (inheritsFrom == null) throw new ArgumentNullException("inheritsFrom");

            _inheritsFrom = inheritsFrom;
            // The id is stored so the parent entity can later be found again by id.
            _inheritsFromId = _inheritsFrom.Id;
            _binding = binding;
        }

        #region Properties

        /// <summary>
        /// Gets the semantic model item that owns the expression.
        /// </summary>
        /// <value>
        /// A <see cref="SemanticModel"/> that represents the semantic model item that owns the expression.
        /// </value>
        public override SemanticModel SemanticModel
        {
            get
            {
                // The model comes from the owning entity, which Entity.Inheritance sets; without
                // an owner it is null.
                if (_entity == null)
                {
                    return null;
                }

                return _entity.SemanticModel;
            }

            internal set
            {
                // The model always follows the owning entity, so it cannot be set and the setter
                // throws.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets entity that owns the Inheritance.
        /// </summary>
        /// <value>
        /// An <see cref="Entity"/> that represents the semantic model item that owns the Inheritance.
        /// </value>
        public Entity Entity
        {
            get
            {
                return _entity;
            }

            internal set
            {
                _entity = value;
            }
        }

        /// <summary>
        /// Gets or sets parent entity of the entity.
        /// </summary>
        public Entity InheritsFrom
        {
            get
            {
                // A pending id is resolved on read; on failure the last entity held, which may be
                // null, is returned.
                ResolveInheritsFromEntity();
                return _inheritsFrom;
            }

            set
            {
                _inheritsFrom = value;

                // Setting null keeps the old id and any pending resolve.
                if (_inheritsFrom != null)
                {
                    _inheritsFromId = _inheritsFrom.Id;
                }
            }
        }

        /// <summary>
        /// Gets or sets parent entity identifier of the entity.
        /// </summary>
        public Guid InheritsFromEntityId
        {
            get { return _inheritsFromId; }
            set
            {
                _inheritsFromId = value;
                // The lookup of the parent entity is deferred to the next read of InheritsFrom.
                _resolveInheritsFromEntity = true;
            }
        }

        /// <summary>
        /// Gets or sets an inheritance binding condition.
        /// </summary>
        public Binding Binding
        {
            get
            {
                return _binding;
            }

            set
            {
                _binding = value;
            }
        }

        #endregion

        // Helpers

        private void ResolveInheritsFromEntity()
        {
            if (_resolveInheritsFromEntity)
            {
                SemanticModel semanticModel = SemanticModel;
                if (semanticModel != null)
                {
                    // A lookup that returns null replaces any entity that was set directly.
                    _inheritsFrom = SemanticModel.FindItem<Entity>(_inheritsFromId);
                }

                if (_inheritsFrom == null)
                {
                    DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _inheritsFromId);
                    return;
                }

                // Cleared only after success, so a failed lookup is retried on the next read.
                _resolveInheritsFromEntity = false;
            }
        }
    }
}
