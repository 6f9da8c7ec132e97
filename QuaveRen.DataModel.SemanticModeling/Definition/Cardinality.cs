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
        OptionalMany,

        // The names the management pages use: a role to one related row (OneToOne), to at most
        // one (ManyToOne, ZeroOrMore: the related row may be missing), to any number (ZeroOrMany).
        OneToOne = One,
        ManyToOne = OptionalOne,
        ZeroOrMore = OptionalOne,
        ZeroOrMany = OptionalMany
    }
}
