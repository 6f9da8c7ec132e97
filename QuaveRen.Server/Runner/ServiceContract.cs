namespace QuaveRen.Server.Runner.Remoting
{
    /// <summary>
    /// The XML namespace of the runner's service contract (IRunnerService).
    /// </summary>
    internal static class ServiceContract
    {
        public const string Namespace = "http://schemas.datadynamics.com/quaverenserver";
    }
}
