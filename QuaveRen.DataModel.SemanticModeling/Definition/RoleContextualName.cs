namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Specifies the contextual name of a role.
    /// </summary>
    public enum RoleContextualName
    {
        /// <summary>
        /// Selects which name is shown for a role in context.
        /// </summary>
        Default,
        Role,
        Merge
    }
}
