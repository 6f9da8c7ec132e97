using System;
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Defines a semantic query hierarchy item.
    /// </summary>
    public class Hierarchy : SemanticQueryItem
    {
        private SemanticQuery _semanticQuery;
        private Entity _baseEntity;
        private Guid _baseEntityId;
        private bool _resolveBaseEntity;
        private Expression _filter;

        private readonly GroupingCollection _groupings;
        private readonly SortFieldCollection _sortFields;

        /// <summary>
        /// Initializes a new instance of <see cref="Hierarchy"/>.
        /// </summary>
        public Hierarchy()
        {
            // Groupings and sort fields are owned by this hierarchy from construction onward.
            _groupings = new GroupingCollection(this);
            _sortFields = new SortFieldCollection(this);
        }

        #region Properties

        /// <summary>
        /// Gets the semantic query the hierarchy item belong to.
        /// </summary>
        /// <value>
        /// A <see cref="SemanticQuery"/> that represents the semantic query the semantic query item belongs to.
        /// </value>
        public override SemanticQuery SemanticQuery
        {
            get { return _semanticQuery; }

            // Set by HierarchyCollection as the hierarchy is added to or removed from a query.
            internal set 
            {
                _semanticQuery = value;
            }
        }

        /// <summary>
        /// Gets or sets a base entity for the hierarchy item.
        /// </summary>
        public Entity BaseEntity
        {
            get
            {
                // A pending id is resolved on read; on failure the last entity held, which may be
                // null, is returned.
                ResolveEntity();
                return _baseEntity;
            }

            set
            {
                _baseEntity = value;
                // Setting null keeps the old id and any pending resolve.
                if (_baseEntity != null)
                {
                    _baseEntityId = _baseEntity.Id;
                }
            }
        }

        /// <summary>
        /// Gets or sets the base entity identifier for the hierarchy item.
        /// </summary>
        public Guid BaseEntityId
        {
            get { return _baseEntityId; }
            set
            {
                _baseEntityId = value;
                // The lookup of the entity is deferred to the next read of BaseEntity.
                _resolveBaseEntity = true;
            }
        }

        /// <summary>
        /// Gets or sets the hierarchy item filter expression - a query returns entity instance values which match the condition.
        /// </summary>
        /// <value>
        /// An <see cref="Expression"/> that represents the hierarchy item filter expression.
        /// </value>
        public Expression Filter
        {
            get
            {
                return _filter;
            }

            set
            {
                _filter = value;

                // A new filter is parented to this hierarchy; a replaced one keeps its old parent.
                if (_filter != null)
                {
                    _filter.ParentSemanticQueryItem = this;
                }
            }
        }

        /// <summary>
        /// Gets the collection of grouping items for the hierarchy.
        /// </summary>
        public GroupingCollection Groupings
        {
            get { return _groupings; }
        }

        /// <summary>
        /// Gets the collection of sort defintions for hierarchy result set.
        /// </summary>
        public SortFieldCollection SortFields
        {
            get { return _sortFields; }
        }

        #endregion

        // Helpers

        private void ResolveEntity()
        {
            if (_resolveBaseEntity)
            {
                SemanticModel semanticModel = SemanticModel;
                if (semanticModel != null)
                {
                    // A lookup that returns null replaces any entity that was set directly.
                    _baseEntity = SemanticModel.FindItem<Entity>(_baseEntityId);
                }

                if (_baseEntity == null)
                {
                    DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _baseEntityId);
                    return;
                }

                // Cleared only after success, so a failed lookup is retried on the next read.
                _resolveBaseEntity = false;
            }
        }

        /// <summary>
        /// Gets an underlying <see cref="Expression"/> using its order from the <see cref="Hierarchy"/>.
        /// </summary>
        /// <param name="fieldOrder">An order of an expression in the <see cref="Hierarchy"/>.</param>
        /// <returns>The <see cref="Expression"/> at the specified field order.</returns>
        public Expression GetExpression(int fieldOrder)
        {
            // Field order counts details across groupings in sequence. For example, with groupings
            // holding 2 and 3 details, order 3 is the second detail of the second grouping.
            int index = 0;

            foreach (Grouping grouping in _groupings)
            {
                foreach (Expression expression in grouping.Details)
                {
                    if (index == fieldOrder)
                    {
                        return expression;
                    }

                    index++;
                }
            }

            // An order that is negative or past the last detail throws a plain Exception, whereas
            // GetFieldOrder throws SemanticModelingException.
            throw new Exception("Field does not belong to a hierarchy.");
        }

        /// <summary>
        /// Gets a field order of a specified expression.
        /// </summary>
        /// <param name="expression">A field expression.</param>
        /// <returns>A field order.</returns>
        public int GetFieldOrder(Expression expression)
        {
            int index = 0;

            foreach (Grouping grouping in _groupings)
            {
                foreach (Expression exp in grouping.Details)
                {
                    // Matching is by reference, so an equal copy or a clone of a detail is not
                    // found.
                    if (ReferenceEquals(exp, expression))
                    {
                        return index;
                    }

                    index++;
                }
            }

            throw new SemanticModelingException("Field does not belong to a hierarchy.");
        }
    }
}
