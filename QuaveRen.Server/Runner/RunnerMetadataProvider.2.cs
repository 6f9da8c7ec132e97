/*
 * Abstract lookup of endpoint addresses for the runner and diagnostics services.
 */
namespace QuaveRen.Server.Runner
{
    using System.ServiceModel;

    public abstract class RunnerMetadataProvider
    {
        public enum Service
        {
            Runner = 0,
            Diagnostics = 1
        }

        public abstract EndpointAddress Resolve(Service service);
    }
}
