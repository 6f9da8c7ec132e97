/*
 * Looks up a grouping by name on first read and caches the result for a subtotal set. An item can
 * get its grouping in two ways: assigning Grouping sets it at once, and assigning GroupingName
 * defers it until Grouping is next read. The SemanticQuery used for that lookup is not stored
 * here. It is reached through the owning SubtotalSet, which the grouping collection sets on insert
 * and clears on removal. So a name-only item resolves only while it sits in a subtotal set that is
 * attached to a query.
 */
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class SubtotalSetGroupingItem : SemanticQueryItem
    {
        private SubtotalSet _subtotalSet;
        private Grouping _grouping;
        private string _groupingName; // Name used for lazy resolution.
        private bool _resolveGrouping; // True if grouping has not been resolved.

        public SubtotalSet SubtotalSet
        {
            get { return _subtotalSet; }

            internal set { _subtotalSet = value; }
        }

        /// <summary>
        /// Derived from the parent chain, so it turns null as soon as the item is removed from its
        /// collection; setting it directly always throws.
        /// </summary>
        public override SemanticQuery SemanticQuery
        {
            get
            {
                return _subtotalSet == null ? null : _subtotalSet.SemanticQuery;
            }
            internal set
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Gets a <see cref="Grouping"/> for this grouping item.
        /// </summary>
        public Grouping Grouping
        {
            get
            {
                ResolveGrouping();
                return _grouping;
            }
            // Assigning null clears the grouping and stops resolution but keeps the previous
            // _groupingName.
            set
            {
                _grouping = value;
                _resolveGrouping = false;
                if (_grouping != null)
                    _groupingName = _grouping.Name;
            }
        }


        /// <summary>
        /// Gets the name of the grouping. Used for lazy resolution.
        /// </summary>
        public string GroupingName
        {
            get { return _groupingName; }
            // Marks the item unresolved even if a Grouping was assigned earlier, so the next read
            // replaces it with a lookup by this name.
            set
            {
                _groupingName = value;
                _resolveGrouping = true;
            }
        }

        /// <summary>
        /// Resolves the grouping used.
        /// </summary>
        private void ResolveGrouping()
        {
            // Failure leaves the flag set, so every later read of Grouping retries the lookup and
            // logs another warning until a query is reachable and FindGrouping returns non-null.
            if (_resolveGrouping)
            {
                var semanticQuery = this.SemanticQuery;
                if (semanticQuery != null)
                    _grouping = semanticQuery.FindGrouping(_groupingName);
                if (semanticQuery == null || _grouping == null)
                {
                    DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _groupingName);
                }
                else
                    _resolveGrouping = false;
            }
        }
    }
}
