namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Specifies how to pick members of a hierarchy.
    /// </summary>
    public enum InstanceSelectionType
    {
        /// <summary>
        /// MandatoryFilter requires a filter before instances are listed.
        /// </summary>
        Dropdown,
        FilteredList,
        List,
        MandatoryFilter
    }
}
