/*
 * Guards DataSet documents through engine triggers. Deletion is refused while any report lists the
 * data set's id, and inserts and updates go through ValidateDataSet.
 */
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Storage.Resources;
using TeslaDb.Common;
using TeslaDb.Documents;

namespace QuaveRen.Server.Storage.Triggers
{
    internal static partial class DataSetsTriggers
    {
        public static void Use(DocumentEngineTriggers triggers)
        {
			triggers.BeforeDelete<DataSet>(e =>
			{
				// Scans every report. A null DataSetIds is treated as empty, so such reports never
				// block a deletion.
				var reports = e.Session.Reports().Scan().Select(r => new
				{
					r,
					hasDataSet = (r.Value.DataSetIds ?? Enumerable.Empty<DocumentId>()).Any(i => i == e.Old.Id),
				}).Where(d => d.hasDataSet).Select(d => d.r).ToArray();
				if (reports.Any())
				{
					var dataSetName = e.Old.Value.Value<string>("Name");
					var usedReports = string.Join(", ", reports.Select(r => r.Value.Name));
					// The message and the error arguments carry the old data set's Name and the
					// report names joined with ", ".
					throw new ArsException("DataSetIsUsed", string.Format(SR.DataSetIsUsed, dataSetName, usedReports), dataSetName, usedReports);
				}
			});

            triggers.BeforeInsert<DataSet>(ValidateDataSet);
            triggers.BeforeUpdate<DataSet>(ValidateDataSet);
        }
    }
}
