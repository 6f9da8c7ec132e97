/*
 * Report task with no members beyond those of ReportTask, used for snapshots.
 */
using System;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
	[Serializable]
	public class SnapshotReportTask : ReportTask
	{
	}
}
