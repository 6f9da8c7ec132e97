/*
 * Serializes snapshot tasks under the type name SnapshotReport. EnumerateProperties only re-yields
 * the base report properties, so both full and accession output equal the base formatter's.
 */
using System.Collections.Generic;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
	internal class SnapshotReportTaskFormatter : ReportTaskFormatter<SnapshotReportTask>
	{
		public override string TaskTypeName
		{
			get { return "SnapshotReport"; }
		}

		protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(SnapshotReportTask task, bool isAccession)
		{
			foreach (var item in base.EnumerateProperties(task, isAccession))
			{
				yield return item;
			}
		}
	}
}
