namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Specifies an end of the relation.
    /// </summary>
    public enum RelationEnd
    {
        /// <summary>
        /// Source part of a relation.
        /// </summary>
        Source,

        /// <summary>
        /// Target part of a relation.
        /// </summary>
        Target,

        // The names the management pages use for the same two ends: a role bound to the Target
        // end sits on the many side and leads to one instance.
        End1 = Source,
        End2 = Target,
        Many = Target,
        Inverse = Target
    }
}
