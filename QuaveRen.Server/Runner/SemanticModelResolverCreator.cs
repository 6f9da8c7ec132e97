using QuaveRen.DataModel.SemanticProvider.Extensibility;

namespace QuaveRen.Server.ModelDataProvider
{
    /// <summary>
    /// Gives the semantic data provider the resolver of the models its queries name, bound to the
    /// services (storage client) of the data source context that asks.
    /// </summary>
    internal static class SemanticModelResolverCreator
    {
        public static ISemanticModelResolver CreateSemanticModelResolver(DataModel.SemanticModeling.Extensibility.IServiceProvider services)
        {
            return new SemanticModelResolver(services);
        }

        private sealed class SemanticModelResolver : ISemanticModelResolver
        {
            public SemanticModelResolver(DataModel.SemanticModeling.Extensibility.IServiceProvider services)
            {
                Services = services;
            }

            public DataModel.SemanticModeling.Extensibility.IServiceProvider Services { get; private set; }
        }
    }
}
