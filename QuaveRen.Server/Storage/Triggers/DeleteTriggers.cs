/*
 * Registers before-delete checks that stop a data source, theme, printer, image, style sheet or
 * data set from being deleted while something still refers to it, and run cleanup before a
 * resource or schedule template is deleted. Each check scans the relevant collection in the
 * triggering session and throws an ArsException with a fixed error code to block the delete. The
 * report-based checks share CheckLinkedReports, which takes a per-type predicate and lists every
 * matching report by name in the error. Nothing takes effect until Use is called on the engine's
 * trigger set.
 */
using System;
using System.Linq;
using QuaveRen.Server.Errors;
using QuaveRen.Server.ReportExecution.Jobs;
using QuaveRen.Server.Documents;
using TeslaDb.Common;
using TeslaDb.Documents;
using TeslaDb.Linq;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Storage.Resources;

namespace QuaveRen.Server.Storage.Triggers
{
    static class DeleteTriggers
    {
        public static void Use(DocumentEngineTriggers triggers)
        {
            triggers.BeforeDelete<DataSource>(e =>
            {
                // Shared data sets are checked before reports, so a data source used by both gets
                // the shared-set error and the report scan never runs.
                var sharedSets = ArsDocumentCollections.SharedDataSets(e.Session).Scan();
                if (sharedSets.Any(d => d.Value.DataSourceId == e.Old.Id))
                {
                    throw new ArsException("DataSourceIsUsed", SR.DataSourceIsStillUsed);
                }

                // The comparison with true treats a report whose DataSourceIds is null as not
                // linked, instead of throwing.
                CheckLinkedReports(e, "DataSourceIsUsedInReport", SR.DataSourceIsStillUsedInReport,
                    x => x.Value.DataSourceIds?.Any(id => id == e.Old.Id) == true);
            });

            triggers.BeforeDelete<Theme>(e =>
            {
                var settings = e.Session.GetCollection<ResourceSetting>().Scan().FirstOrDefault();
                // Only the first ResourceSetting document returned by the scan is consulted.
                var defaultThemeId = settings?.Value.DefaultThemeId;
                // Only the configured default theme cannot be deleted. With no settings document or
                // no default theme id set, any theme can be deleted.
                if (defaultThemeId == null || e.Old.Id != defaultThemeId)
                {
                    return;
                }

                throw new ArsException("CannotDeleteDefaultTheme", SR.CannotDeleteDefaultTheme);
            });

            triggers.BeforeDelete<Resource>(e =>
            {
                // This handler never blocks the delete; it only cleans up values tied to the
                // resource id before the resource is removed.
                ResourceCollectionExtensions.CleanupInvalidatedValues(e.Session, e.Old.Id);
            });

            triggers.BeforeDelete<Printer>(e =>
            {
                var printerId = e.Old.Id;
                var schedules = ArsDocumentCollections.ReportSchedules(e.Session).Scan();
                // Schedules with no PrinterOptions are skipped, so only schedules that name this
                // printer block the delete.
                if (schedules.Any(x => x.Value.PrinterOptions != null && x.Value.PrinterOptions.PrinterId == printerId))
                {
                    throw new ArsException("PrinterIsUsed", SR.PrinterIsStillUsed);
                }
            });

            triggers.BeforeDelete<Image>(e =>
            {
                CheckLinkedReports(e, "ImageIsUsed", SR.ImageIsUsed, x => x.Value.ImageIds?.Any(id => id == e.Old.Id) == true);
            });

            triggers.BeforeDelete<StyleSheet>(e =>
            {
                CheckLinkedReports(e, "StyleSheetIsUsed", SR.StyleSheetIsUsed, x => x.Value.StyleSheetId == e.Old.Id);
            });

            triggers.BeforeDelete<DataSet>(e =>
            {
                CheckLinkedReports(e, "DataSetIsUsed", SR.DataSetIsUsed, x => x.Value.DataSetIds?.Any(id => id == e.Old.Id) == true);
            });

            triggers.BeforeDelete<ScheduleTemplate>(e =>
            {
                ReportJobExtensions.RemoveTemplateJobsAcl(e.Session, e.Old.Id);
            });
        }

        /// <summary>
        /// Scans all reports in the caller's session and keeps those the predicate matches; on no
        /// match it returns, otherwise it throws with the deleted document's name and the matching
        /// report names.
        /// </summary>
        static void CheckLinkedReports(TriggerArgs e, string errorCode, string errorMessage, Func<IDocumentEnvelope<Report>, bool> hasLinkedResource)
        {
            var reports = ArsDocumentCollections.Reports(e.Session).Scan()
                .Where(hasLinkedResource)
                .ToArray();

            if (!reports.Any())
            {
                return;
            }

            // The name is read from the raw JSON "Name" property of the old document, because this
            // helper serves several document types.
            var resourceName = e.Old.Value.Value<string>("Name");
            // For two linked reports named Sales and Stock this gives "Sales, Stock", which fills
            // placeholder {1} of the message while the resource name fills {0}.
            var reportNames = string.Join(", ", reports.Select(report => report.Value.Name));
            throw new ArsException(errorCode, string.Format(errorMessage, resourceName, reportNames), resourceName, reportNames);
        }
    }
}
