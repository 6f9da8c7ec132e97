/*
 * Handles REST requests for reports and report schedules within the partial RestImpl class.
 * Request status is read from the controller's journal, and a second journal query fetches either
 * the result URL or the exception detail, depending on that status. Report deletion and schedule
 * reads run inside a document session opened on the request context. A schedule update takes the
 * rendering format from its template in a session, then uses the controller to load, check, save
 * and reload the policy. Each handler writes its result back as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Scheduling;
using Microsoft.Owin;
using Newtonsoft.Json.Linq;
using Owin.Routing;
using TeslaDb;
using TeslaDb.Common;
using TeslaDb.Linq;
using TeslaDb.Server;

namespace QuaveRen.Server.Storage.Rest
{
  internal static partial class RestImpl
  {
    private static async Task<RequestInfo> GetRequest(IControllerService controller, Guid requestId)
    {
      var result = controller.SelectJournalEntries(new JournalEntryStatusQuery { Id = requestId })
        as JournalEntryQueryValueResult<JournalEntryStatus>;

      var response = new RequestInfo {State = result.Value};

      // Only Ready and Error lead to a second journal query; the other listed statuses return just
      // the state.
      switch (result.Value)
      {
        case JournalEntryStatus.Ready:
          var uriResult = controller.SelectJournalEntries(new JournalEntryUriQuery { Id = requestId })
            as JournalEntryQueryValueResult<string>;
          response.PrimaryUrl = uriResult.Value;
          break;

        case JournalEntryStatus.Error:
          var detailsResult = controller.SelectJournalEntries(new JournalEntryDetailsQuery { Id = requestId })
            as JournalEntryQueryValueResult<ExceptionDetail>;
          // If the details result fails the cast, Exception stays unset while State still reports
          // Error.
          if (detailsResult != null)
            response.Exception = detailsResult.Value;
          break;

        case JournalEntryStatus.None:
        case JournalEntryStatus.InProgress:
        case JournalEntryStatus.Canceling:
          break;

        default:
          // Any status not listed here throws, so a new JournalEntryStatus member must be added to
          // this switch.
          throw new ArgumentOutOfRangeException();
      }

      return response;
    }

    private static async Task DeleteReportWithMasters(IOwinContext ctx)
    {
      var selector = ctx.Request.Query["selector"];
      // A missing or empty selector becomes null, which makes DeleteReports remove every report.
      // Otherwise the query value is parsed as a JSON object.
      var selectorObj = string.IsNullOrEmpty(selector) ? null : JObject.Parse(selector);

      var deleted = ctx.OpenDocumentSession(session => DeleteReports(session, selectorObj));

      await ctx.WriteJson(new { deleted });
    }

    private static int DeleteReports(IDocumentSession session, JObject selector)
    {
      var collection = session.GetCollection<Report>();
      IDocumentEnvelope<Report>[] reports = selector == null
        ? collection.FindAll().ToArray()
        : collection.FindByJson(selector).ToArray();

      // Maps each selected report id to the selected reports that list it in SubreportIds, so
      // masters are looked for only within the selection. Example: with A listing B and both
      // selected, masters[B] is [A] and masters[A] is empty.
      Dictionary<DocumentId, IDocumentEnvelope<Report>[]> masters = reports.ToDictionary(r => r.Id,
        r => reports.Where(x => x.Value.SubreportIds != null && x.Value.SubreportIds.Contains(r.Id)).ToArray());

      var visited = new HashSet<DocumentId>();

      Action<IDocumentEnvelope<Report>> visit = null;
      visit = r =>
      {
        // The visited check stops a report from being removed twice when it is reached through
        // several masters. The id is marked before its masters are visited, so a loop of reports
        // naming each other (or themselves) as subreports ends the recursion.
        if (visited.Contains(r.Id))
          return;
        visited.Add(r.Id);

        foreach (IDocumentEnvelope<Report> m in masters[r.Id])
          visit(m);

        // Masters are removed before the report they contain. For the A/B example, visiting B
        // first marks B, then visits A, removes A, and finally removes B.
        collection.Remove(r.Id);
      };

      foreach (IDocumentEnvelope<Report> report in reports)
        visit(report);

      // Each report passed to Remove is added to visited exactly once, so this count is the number
      // of removals.
      return visited.Count;
    }

    private static async Task GetSchedules(IOwinContext ctx)
    {
      var reportId = ctx.GetRouteValue("id");
      var schedules = ctx.OpenDocumentSession(session =>
      {
        var collection = session.GetCollection<ReportSchedule>();

        // Schedules whose template the session cannot read are dropped, so callers see only
        // schedules on templates they may read.
        return collection
          .Find(x => x.ReportId == reportId)
          .Where(x => session.CanRead<SharedPolicyTemplate>(x.Value.TemplateId))
          .ToArray();
      });

      await ctx.WriteJson(schedules.Select(x => x.ToJObject()).ToArray());
    }

    private static async Task GetScheduleHistory(IOwinContext ctx)
    {
      var id = ctx.GetRouteValue("id");
      // This is the overload taking the context and id. It returns the stored entries, which are
      // then mapped to history items.
      var history = GetScheduleHistory(ctx, id);

      await ctx.WriteJson(history.Select(h => h.ToHistoryItem()).ToArray());
    }

    private static async Task GetScheduleTemplate(IOwinContext ctx)
    {
      var template = ctx.OpenDocumentSession(session =>
      {
        var id = ctx.GetRouteValue("id");

        var envelope = session.Get<SharedPolicyTemplate>(id);
        if (envelope == null)
          throw new ArsException("ScheduleTemplateNotFound", string.Format(Resources.SR.ScheduleTemplateNotFound, id));

        // A template that exists but whose data cannot be resolved gets its own error code,
        // separate from the not-found case.
        SharedPolicyTemplateData data = GetData(session, envelope);
        if (data == null)
          throw new ArsException("InvalidScheduleTemplateData", string.Format(Resources.SR.ScheduleTemplateHasInvalidData, id));

        // Both format and defaultFormat carry the template's rendering format.
        return new
        {
          id = envelope.Id,
          name = envelope.Value.Name,
          description = envelope.Value.Description,
          distributionMethod = data.DistributionMethod,
          format = data.RenderingFormat,
          defaultFormat = data.RenderingFormat
        };
      });

      await ctx.WriteJson(template);
    }

    private static async Task UpdateSchedule(IOwinContext ctx)
    {
      var controller = GetController(ctx);
      var schedule = ctx.ReadJson<ReportSchedule>();
      var id = ctx.GetRouteValue<Guid>("scheduleId");

      // Yields null when the template or its data is missing. In that case the schedule keeps the
      // DocumentFormat it was sent with.
      var format = ctx.OpenDocumentSession(session =>
      {
        string templateId = schedule.TemplateId;

        var template = session.Get<SharedPolicyTemplate>(templateId);
        if (template == null)
          return null;

        SharedPolicyTemplateData data = GetData(session, template);
        if (data == null)
          return null;

        return data.RenderingFormat;
      });

      if (!string.IsNullOrEmpty(format))
        schedule.DocumentFormat = format;

      Policy policy = GetPolicy(ctx, id);
      if (policy == null)
        throw new ArsException("ScheduleNotFound", string.Format(Resources.SR.ScheduleNotFound, id));

      // Only report policies that already carry a schedule can be updated through this route.
      if (policy.PolicyType != PolicyType.Report || policy.Schedule == null)
        throw new ArsException("InvalidSchedulePolicy", Resources.SR.InvalidSchedulePolicy);

      // The incoming schedule is merged into the loaded policy first, so validation checks the
      // merged values before the controller stores them.
      UpdatePolicy(ctx, policy, schedule);
      ValidatePolicy(ctx, controller, policy);

      var authToken = ctx.GetAuthToken();
      controller.UpdatePolicy(authToken, policy);

      // The policy is reloaded so the response reflects what was stored, not the request body.
      policy = GetPolicy(ctx, policy.Id);

      await ctx.WriteJson(policy.ToReportSchedule());
    }

    private static async Task DeleteSchedule(IOwinContext ctx)
    {
      var controller = GetController(ctx);
      var authToken = ctx.GetAuthToken();
      var id = ctx.GetRouteValue<Guid>("scheduleId");

      controller.DeletePolicy(authToken, id);

      // The response always reports one deletion once DeletePolicy returns.
      await ctx.WriteJson(new { deleted = 1 });
    }
  }
}
