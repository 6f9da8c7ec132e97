namespace QuaveRen.DataModel.SemanticModeling.Definition
{
    /// <summary>
    /// The optional members allow zero matching instances.
    /// </summary>
    public enum Cardinality
    {
        One,
        Many,
        OptionalOne,
        OptionalMany
    }
}
