/*
 * Holds the measure expression of a subtotal set, either assigned directly or looked up by name
 * when first read. Assigning MeasureName marks the item for lazy lookup. Reading Measure then asks
 * the query for a measure of that name, reaching it through the parent SubtotalSet. The parent is
 * set by the measure collection, so lookup succeeds only for an attached item. MeasureName is
 * internal, so only this assembly can request the deferred path.
 */
using QuaveRen.DataModel.SemanticModeling.Diagnostics;

namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    public class SubtotalSetMeasureItem : SemanticQueryItem
    {
        private SubtotalSet _subtotalSet;
        private Expression _measure;
        private string _measureName; // Name used for lazy resolution.
        private bool _resolveMeasure; // True if measure has not been resolved.

        public SubtotalSet SubtotalSet
        {
            get { return _subtotalSet; }

            internal set { _subtotalSet = value; }
        }

        /// <summary>
        /// Reached only through the parent subtotal set; the setter always throws.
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
        /// Gets a <see cref="Expression"/> for this measure item.
        /// </summary>
        public Expression Measure
        {
            get
            {
                ResolveMeasure();
                return _measure;
            }
            // Assigning null stops resolution but leaves the last _measureName in place.
            set
            {
                _measure = value;
                _resolveMeasure = false;
                if (_measure != null)
                    _measureName = _measure.Name;
            }
        }


        /// <summary>
        /// Gets the name of the measure. Used for lazy resolution.
        /// </summary>
        internal string MeasureName
        {
            get { return _measureName; }
            set
            {
                _measureName = value;
                _resolveMeasure = true;
            }
        }

        /// <summary>
        /// Resolves the measure used.
        /// </summary>
        private void ResolveMeasure()
        {
            // When no SemanticQuery is reachable, _measure keeps whatever it held. Success is
            // judged only by _measure being non-null, so a leftover value also ends resolution. A
            // null result keeps the flag set and logs a warning on each read.
            if (_resolveMeasure)
            {
                var semanticQuery = this.SemanticQuery;
                if (semanticQuery != null)
                    _measure = this.SemanticQuery.FindMeasure(_measureName);
                if (_measure == null)
                {
                    DiagContext.SemanticModeling.TraceWarning("Unable to resolve item: {0}.", _measureName);
                }
                else
                    _resolveMeasure = false;
            }
        }
    }
}
