namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Specifies the contextual name of an attribute.
    /// </summary>
    public enum AttributeContextualName
    {
        /// <summary>
        /// Selects which name is shown for an attribute in context.
        /// </summary>
        Attribute,

        Role,

        Merge
    }
}
