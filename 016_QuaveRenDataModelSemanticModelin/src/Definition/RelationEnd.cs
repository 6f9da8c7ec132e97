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
        Target
    }
}
