/*
 * Serves REST endpoints that read and change a report's cache policy and that resolve a report's
 * parameters. The cache endpoints turn the stored policy into a small JSON object with an Enabled
 * flag and, when enabled, an Expiration. Writing the policy inserts, updates or deletes it,
 * depending on the posted Enabled flag and whether a policy already exists. Resolving parameters
 * queues a high-priority job holding one populate-parameters task and polls its journal entry
 * until it ends. It then loads the XML result from the cache and parses it into parameter
 * descriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.ServiceModel;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Xml;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Journal;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Validation;
using Microsoft.Owin;
using Newtonsoft.Json;
using TeslaDb;
using TeslaDb.Client;
using TeslaDb.Common;
using TeslaDb.Server;
using Owin.Routing;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Remoting.Extensions;
using QuaveRen.Server.Scheduling;
using Job = QuaveRen.Server.Implementation.Job;
using JournalEntry = QuaveRen.Server.Remoting.Controller.JournalEntry;

namespace QuaveRen.Server.Storage.Rest
{
  internal static partial class RestImpl
  {
    private static async Task WriteCachePolicy(IOwinContext ctx)
    {
      var id = ctx.GetRouteValue("id");

      // The response reports Enabled false when the report has no policy or the policy has no
      // cache part.
      var policy = GetCachePolicy(ctx, id);

      await WritePolicy(ctx, policy.IfNotNull(x => x.CachePolicy));
    }

    public static async Task UpdateCachePolicy(IOwinContext ctx)
    {
      var controller = GetController(ctx);

      var authToken = ctx.GetAuthToken();

      var id = ctx.GetRouteValue("id");

      var data = ctx.ReadJObject();

      var enabled = data.Value<bool>("Enabled");

      var expiration = data.Value<string>("Expiration");

      // The expiration is parsed before the Enabled flag is checked, so it is parsed even when
      // caching is being turned off.
      var expirationTimeSpan = ParseExpiration(expiration);

      var policy = GetCachePolicy(ctx, id);

      if (policy == null)
      {
        // With no existing policy and Enabled false, nothing is stored and the response reports
        // caching as disabled.
        if (enabled)
        {
          policy = new Policy()
          {
            ModifiedDate = DateTime.UtcNow,
            CreationDate = DateTime.UtcNow,
            PolicyType = PolicyType.Regular,
            Name = "[cache]",
            TargetId = id,
            SharedPolicyTemplateId = String.Empty,
            CachePolicy = new Remoting.Controller.CachePolicy()
            {
              Priority = Caching.CacheItemPriority.Normal,
              AbsoluteExpirationAppendage = expirationTimeSpan,
            },
          };

          controller.InsertPolicy(authToken, policy);
        }
      }
      else
      {
        if (enabled)
        {
          // Only the expiration is changed on an existing policy; a cache part is created first if
          // the policy lacks one.
          if (policy.CachePolicy == null)
            policy.CachePolicy = new Remoting.Controller.CachePolicy();

          policy.CachePolicy.AbsoluteExpirationAppendage = expirationTimeSpan;

          controller.UpdatePolicy(authToken, policy);
        }
        else
        {
          controller.DeletePolicy(authToken, policy.Id);
          // Cleared so the response that follows reports Enabled false after the delete.
          policy = null;
        }
      }

      await WritePolicy(ctx, policy.IfNotNull(x => x.CachePolicy));
    }

    private static async Task WritePolicy(IOwinContext ctx, Remoting.Controller.CachePolicy cachePolicy)
    {
      object result;

      if (cachePolicy != null)
        result = new { Enabled = true, Expiration = cachePolicy.AbsoluteExpirationAppendage };
      else
        result = new { Enabled = false };

      await ctx.WriteJson(result);
    }

    public static async Task UpdateParameters(IOwinContext ctx)
    {
      var report = GetCurrentReport(ctx);

      var parameters = ctx.ReadObjectArray<ReportParameter>();

      var values = await ResolveParameters(ctx, report, parameters);

      await ctx.WriteJson(values);
    }

    public static async Task RefreshParameters(IOwinContext ctx)
    {
      var report = GetCurrentReport(ctx);

      var values = await ResolveParameters(ctx, report, null);

      await ctx.WriteJson(values);
    }

    public static async Task<ReportParameterInfo[]> ResolveParameters(IOwinContext ctx, IDocumentEnvelope<Report> report, ReportParameter[] parameters)
    {
      // An unparametrized report returns an empty array without queuing any job.
      if (!report.Value.IsParametrized)
        return new ReportParameterInfo[0];

      var user = GetUserInfo(ctx);

      var task = new PopulateParametersTask()
      {
        ReportId = (String)report.Id,
        IsReportPersistent = true,
        ReportType = report.Value.Type.ToRendererType(),
        UrlTemplate = ResourceUrlBuilder.GetUrlTemplate(),
        UserContext = user.UserContext,
        TenantCode = user.TenantCode,
      };

      if (parameters != null && parameters.Length > 0)
      {
        // Only the name, domain and values of each posted parameter are copied into the task.
        task.Parameters.AddRange(
          from p in parameters
          select new ReportParameter(
            p.Name,
            p.Domain,
            p.Values));
      }

      var jobEntry = new JobEntry(
        String.Empty,
        JobEntryPriority.High,
        MergePolicy.None,
        DateTime.Now,
        new Job(new[] { task }));

      var controller = GetController(ctx);

      var result = controller.InsertJournalEntry(new JournalEntry()
      {
        Id = Guid.NewGuid(),
        AccessionCode = jobEntry.AccessionCode,
        Priority = jobEntry.Priority.ToDataContract(),
        MergePolicy = jobEntry.MergePolicy,
        ScheduledTime = jobEntry.ScheduledTime,
        Job = jobEntry.GetJob().ToDataContract(),
      });

      // Waits one interval before the first status check, so a job that has just been queued is
      // not polled at once.
      await Task.Delay(PollingInterval);

      var request = await PollRequest(controller, result.Id);

      // A failed request turns its recorded exception into a fault for the caller.
      if (request.Exception != null)
        throw new FaultException<ExceptionDetail>(request.Exception);

      if (String.IsNullOrEmpty(request.PrimaryUrl))
        throw new Exception("Failed to get the report parameters. Result Url is empty or null.");

      string salt;
      string name;
      String paramsPath;

      salt = GetParamFromUrl(request.PrimaryUrl, "Salt");
      name = GetParamFromUrl(request.PrimaryUrl, "Name");

      // For example, Salt "a1" and Name "p" give the cache key "a1\p", while an empty Name gives
      // just "a1".
      paramsPath = (String.IsNullOrEmpty(name)) ? salt : (salt + @"\" + name);

      var stream = GetItemFromCache(controller, paramsPath);

      var doc = new XmlDocument();

      doc.Load(stream);

      return ParseParameters(doc.DocumentElement);
    }

    /// <summary>
    /// Re-reads the request, one polling interval apart, until it reaches Completed, Failed or
    /// Cancelled.
    /// </summary>
    private static async Task<RequestInfo> PollRequest(IControllerService controller, Guid requestId)
    {
      var request = await GetRequest(controller, requestId);

      while (request.State != JournalEntryStatus.Completed
        && request.State != JournalEntryStatus.Failed
        && request.State != JournalEntryStatus.Cancelled)
      {
        await Task.Delay(PollingInterval);

        request = await GetRequest(controller, requestId);
      }

      return request;
    }
  }
}
