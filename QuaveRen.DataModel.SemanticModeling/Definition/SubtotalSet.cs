namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Represents a set of subtotal measures.
    /// </summary>
    public class SubtotalSet : SemanticQueryItem
    {
        /// <summary>
        /// Set only by SubtotalSetCollection; null while the set belongs to no collection.
        /// </summary>
        private MeasureGroup _measureGroup;
        private readonly SubtotalSetGroupingCollection _groupings;
        private readonly SubtotalSetMeasureCollection _measures;

        /// <summary>
        /// The child collections take this set as their owner, so their items report the set's
        /// query.
        /// </summary>
        public SubtotalSet()
        {
            _groupings = new SubtotalSetGroupingCollection(this);
            _measures = new SubtotalSetMeasureCollection(this);
        }
        
        #region Properties

        public MeasureGroup MeasureGroup
        {
            get { return _measureGroup; }
            // Called from the SubtotalSetCollection object whenever a new subtotal set is inserted.
            internal set { _measureGroup = value; }
        }

        /// <summary>
        /// The query is derived through the measure group and cannot be assigned; the setter always
        /// throws.
        /// </summary>
        public override SemanticQuery SemanticQuery
        {
            get { return _measureGroup == null ? null : _measureGroup.SemanticQuery; }
            internal set { throw new System.NotSupportedException(); }
        }

        /// <summary>
        /// Specifies the groupings.
        /// </summary>
        /// <remarks>The order of the specified <see cref="GroupingItem">groupings</see>
        /// is significant. Determines the order in which the granularity of
        /// the <see cref="FactItem">measures</see> changes as data is aggregated.</remarks>
        public SubtotalSetGroupingCollection Groupings
        {
            get { return _groupings; }
        }

        /// <summary>
        /// Specifies the measures.
        /// </summary>
        /// <remarks>In the semantic model, the measures can have multiple 
        /// variations. However, at query time, only one of these variations can
        /// be specified in a subtotal set.</remarks>
        public SubtotalSetMeasureCollection Measures
        {
            get { return _measures; }
        }

        #endregion
    }
}
