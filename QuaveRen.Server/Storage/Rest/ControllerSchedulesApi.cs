/*
 * Extension for fetching the schedules that a controller service holds for one report, keeping
 * only report and CSV policies.
 */
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Scheduling;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Storage.Rest
{
    static class ControllerSchedulesApi
    {
        public static IEnumerable<Policy> GetReportSchedules(this IControllerService controller, string reportId, string token)
        {
            // Any missing link (a null controller, a result that is not a
            // PolicyCollectionQueryResult, or a null collection) yields an empty sequence instead
            // of null; the type filter runs lazily when the caller enumerates.
            return (controller?.SelectPolicies(token, new TargetPolicyQuery { TargetId = reportId }) as PolicyCollectionQueryResult)?.Collection
                ?.Where(p => p.PolicyType == PolicyType.Report || p.PolicyType == PolicyType.Csv)
                ?? Enumerable.Empty<Policy>();
        }
    }
}
