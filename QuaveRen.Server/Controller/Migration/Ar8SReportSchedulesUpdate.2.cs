/*
 * Fills in the distribution method, document format and report parameters on report schedules that
 * have neither a distribution nor a document format. The values are copied from the scheduler
 * policy whose id matches the schedule id. Changes are applied once, after the loop. Any
 * exception, including a schedule id that is not a valid Guid, stops the loop and skips that
 * apply, and is only logged as a warning.
 */
using System;
using System.Linq;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Documents;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Controller.Migration
{
	/// <summary>
	/// Supports the 8.1 SP1 DB upgrade to AR Server 8 S
	/// </summary>
	internal static class Ar8SReportSchedulesUpdate
	{
		public static void Update(IScheduler scheduler, IDocumentEngine store)
		{
			if (scheduler == null)
				throw new ArgumentNullException("scheduler");
			if (store == null)
				throw new ArgumentNullException("store");

			using (var session = store.OpenSession(Users.LocalAdmin))
			{
				var reportSchedules = session.GetCollection<ReportSchedule>();
				// Selects schedules missing both values; if there are none, nothing is done.
				var schedules = reportSchedules.Find(rs => rs.Distribution == null && rs.DocumentFormat == null);
				if (schedules.Length == 0)
					return;

				try
				{
					DiagContext.Controller.TraceVerbose("Started report schedules updating, {0} schedules to update", schedules.Length);

					foreach (var schedule in schedules)
					{
						var policy = scheduler.Select<IPolicy>(new PolicyInstanceQuery(Guid.Parse(schedule.Value.Id)));
						if (policy == null)
						{
							DiagContext.Controller.TraceWarning("Policy {0} was not found", schedule.Value.Id);
							continue;
						}

						// Only the policy's first distribution method is copied, and null is
						// stored when none is found.
						var distribution = policy.Distribution.IfNotNull(d => d.Methods).IfNotNull(m => m.FirstOrDefault());
						if (distribution == null)
							DiagContext.Controller.TraceWarning("Failed to find distribution method for schedule {0}", schedule.Id);
						schedule.Value.Distribution = distribution;
					
						var td = policy.JobEntry
						   .IfNotNull(e => e.Job)
						   .IfNotNull(j => j as Job)
						   .IfNotNull(j => j.Tasks)
						   .IfNotNull(t => t.OfType<RenderReportTask>().FirstOrDefault());
						// Without a render task the format stays null, so this schedule matches
						// the filter again on a later run.
						if (td == null)
							DiagContext.Controller.TraceWarning("Failed to find task definition for schedule {0}", schedule.Id);
						else
						{
							schedule.Value.DocumentFormat = td.Extension;

							// Parameters are copied field by field, and a null parameter list
							// becomes an empty array.
							schedule.Value.ReportParameters = 
								td.Parameters.IfNotNull(ps => ps
									.Select(p => new ReportParameter() { Name = p.Name, Values = p.Values, Domain = p.Domain }).ToArray()) 
								?? new ReportParameter[0];
						}

						reportSchedules.Update(schedule.Id, schedule.Value);
						DiagContext.Controller.TraceVerbose("Updated report schedule {0}", schedule.Id);
					}

					session.ApplyChanges();
					
				}
				catch (Exception e)
				{
					DiagContext.Controller.TraceWarning("Failed to update report schedules: {0}", e);
				}
			}
		}

	}

}
