/*
 * Fills Distribution, DocumentFormat and ReportParameters on report schedules that have neither a
 * distribution nor a document format, taking the values from the scheduler policy whose id equals
 * the schedule's Value.Id. A schedule with no policy is skipped; a missing distribution method or
 * render task only logs a warning, and whatever was found is still saved. All updates are applied
 * by one ApplyChanges after the loop. Any exception is logged as a warning and not rethrown, and
 * ApplyChanges is then not reached.
 */
using System;
using System.Linq;

using TeslaDb.Common;
using TeslaDb.Linq;

using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Implementation;

namespace QuaveRen.Server.Controller.Migration
{
	/// <summary>
	/// Updates report schedules in ArsStore (upgrade from 7.0) to fit 8.0 model
	/// </summary>
	internal static class Ar8SReportSchedulesUpdate
	{
		/// <summary>
		/// Update report schedules
		/// </summary>
		/// <param name="scheduler"><seealso cref="IScheduler"/> instance</param>
		/// <param name="store"><seealso cref="IDocumentEngine"/> instance</param>
		public static void Update(IScheduler scheduler, IDocumentEngine store)
		{
			if (scheduler == null)
				throw new ArgumentNullException("scheduler");
			if (store == null)
				throw new ArgumentNullException("store");

			using (IDocumentSession session = store.OpenSession(Users.LocalAdmin))
			{
				IDocumentCollection<ReportSchedule> schedules = session.GetCollection<ReportSchedule>();
				// A schedule whose task is found gets DocumentFormat from task.Extension, so a
				// later run matches it again only if that extension is null.
				IDocumentEnvelope<ReportSchedule>[] legacySchedules = schedules.Find(rs => rs.Distribution == null && rs.DocumentFormat == null);
				if (!legacySchedules.Any())
					return;

				try
				{
					DiagContext.Controller.TraceVerbose(string.Format("Started report schedules updating, {0} schedules to update", legacySchedules.Length));
					foreach (IDocumentEnvelope<ReportSchedule> schedule in legacySchedules)
					{
						// Guid.Parse throws on an id that is not a GUID; the catch below then
						// drops every update made so far.
						IPolicy policy = scheduler.Select(new PolicyInstanceQuery(Guid.Parse(schedule.Value.Id)));
						if (policy == null)
						{
							DiagContext.Controller.TraceWarning(string.Format("Policy {0} was not found", schedule.Value.Id));
							continue;
						}

						var distribMethod = policy.Distribution.IfNotNull(d => d.Methods).IfNotNull(m => m.FirstOrDefault());
						if (distribMethod == null)
							DiagContext.Controller.TraceWarning("Failed to find distribution method for schedule " + schedule.Id);
						
						// Assigned even when null, so such a schedule keeps a null distribution.
						schedule.Value.Distribution = distribMethod;

						// Each IfNotNull step yields null at the first missing link; a job that is
						// not a Job also ends as null.
						RenderReportTask task = policy.JobEntry.IfNotNull(e => e.Job).IfNotNull(j => j as Job).IfNotNull(j => j.Tasks).IfNotNull(t => t.OfType<RenderReportTask>().FirstOrDefault());
						if (task == null)
							DiagContext.Controller.TraceWarning("Failed to find task definition for schedule " + schedule.Id);
						else
						{
							schedule.Value.DocumentFormat = task.Extension;
							// A task with null Parameters gets an empty array rather than null.
							schedule.Value.ReportParameters = task.Parameters.IfNotNull(ps => ps.Select(p => new ReportParameter
							{
								Name = p.Name,
								Values = p.Values,
								Domain = p.Domain
							}).ToArray()) ?? new ReportParameter[0];
						}

						schedules.Update(schedule.Id, schedule.Value);

						DiagContext.Controller.TraceVerbose("Updated report schedule " + schedule.Id);
					}
					session.ApplyChanges();
				}
				catch (Exception ex)
				{
					DiagContext.Controller.TraceWarning("Failed to update report schedules: " + ex.Message);
				}
			}
		}
	}
}
