namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// Defines how to align content.
    /// </summary>
    public enum Alignment
    {
        /// <summary>
        /// General leaves the alignment choice to the renderer.
        /// </summary>
        General,
        Left,
        Center,
        Right
    }
}
