namespace QuaveRen.DataModel.SemanticProvider.Extensibility
{
    /// <summary>
    /// The service a semantic data source asks for the models its queries name; the runner hands
    /// one out through its service provider.
    /// </summary>
    public interface ISemanticModelResolver
    {
    }
}
