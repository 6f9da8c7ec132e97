namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// Defines a specification of a task that must make a report snapshot.
    /// </summary>
    [System.Serializable]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2237:MarkISerializableTypesWithSerializable", Justification = "Serializable is inherited")]
    public class SnapshotReportTask : ReportTask
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SnapshotReportTask"/> class.
        /// </summary>
        public SnapshotReportTask()
        {
        }
    }
}
