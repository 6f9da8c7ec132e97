/*
 * Pairs a name with an extension instance, whose type must be a reference type.
 */
namespace QuaveRen.Server.Runner.Executing
{
    internal interface IReportExtension<TExtension> where TExtension : class
    {
        string Name { get; }
        TExtension Instance { get; }
    }
}
