/*
 * Lists four named keys for resource info metadata.
 */
namespace QuaveRen.Server.Runner.Executing
{
    public enum ResourceInfoMetadataKey
    {
        ReportName,
        ExecutionTime,
        Parameters,
        SnapshotId,
    }
}
