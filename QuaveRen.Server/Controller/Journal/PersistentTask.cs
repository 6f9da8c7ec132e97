/*
 * Wraps a task definition with its serialized bytes and, for report and export tasks, a policy
 * built from a scheduler lookup. One factory starts from a live definition and returns its
 * accession through an out parameter. Another rebuilds the definition from stored bytes and an
 * accession code, and a third does the same without a policy. Policy building queries the
 * scheduler by trimmed report id and accession code, falls back to a default cache policy when the
 * response has none, and turns e-mail and file-share entries into task distribution methods. All
 * fields are set once in the constructor.
 */
using System;
using System.IO;
using System.Linq;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Controller.Scheduling;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Controller.Journal
{
  /// <summary>
  /// Task contains all information about task and its policy.
  /// </summary>
  internal class PersistentTask : IPersistentTask
  {
    /// <summary>
    /// Null for task types other than the four report and export kinds handled in the factories,
    /// and always null from the two-argument factory.
    /// </summary>
    private readonly ITaskPolicy _policy;
    private readonly ITaskDefinition _definition;

    /// <summary>
    /// Kept as given and returned unchanged by GetData, so it stays the bytes the definition came
    /// from or produced.
    /// </summary>
    private readonly byte[] _data;

    private PersistentTask(ITaskPolicy policy, ITaskDefinition definition, byte[] data)
    {
      this._policy = policy;
      this._definition = definition;
      this._data = data;
    }

    /// <summary>
    /// Creates persistent task.
    /// </summary>
    /// <param name="definition">Task definition.</param>
    /// <param name="scheduler">Scheduler.</param>
    /// <param name="cacheOrigin">Cache origin.</param>
    /// <param name="taskAccession">Task accession.</param>
    /// <returns>Returns persistent task.</returns>
    public static PersistentTask Create(ITaskDefinition definition, IScheduler scheduler, DateTime cacheOrigin, out string taskAccession)
    {
      var data = definition.GetData();
      // The same accession is used for the policy query and handed back to the caller.
      taskAccession = definition.GetAccession(); 
      ITaskPolicy policy = null;

      // Only these three types go through the ReportTask cast, so its ReportId feeds the policy;
      // any other type that is not an export task leaves the policy null.
      if ((definition is RenderReportTask) || (definition is SnapshotReportTask) || (definition is PrintReportTask))
      {
        policy = CreateTaskPolicy(taskAccession, (definition as ReportTask).ReportId, scheduler, cacheOrigin);
      } 
      else if (definition is ExportDocumentTask)
      {
        policy = CreateTaskPolicy(taskAccession, (definition as ExportDocumentTask).ReportId, scheduler, cacheOrigin);
      }

      return new PersistentTask(policy, definition, data);
    }

    /// <summary>
    /// Creates persistent task.
    /// </summary>
    /// <param name="accessionCode">Task accession code.</param>
    /// <param name="data">Task data.</param>
    /// <param name="scheduler">Scheduler.</param>
    /// <param name="cacheOrigin">Cache origin.</param>
    /// <returns>Returns persistent task.</returns>
    public static PersistentTask Create(string accessionCode, byte[] data, IScheduler scheduler, DateTime cacheOrigin)
    {
      ITaskPolicy policy = null;
      // The definition is rebuilt from the stored bytes, so the same bytes are kept as the task
      // data.
      ITaskDefinition definition = TaskDefinitionExtensions.FromData(accessionCode, data);

      if ((definition is RenderReportTask) || (definition is SnapshotReportTask) || (definition is PrintReportTask))
      {
        policy = CreateTaskPolicy(accessionCode, (definition as ReportTask).ReportId, scheduler, cacheOrigin);
      }
      else if (definition is ExportDocumentTask)
      {
        policy = CreateTaskPolicy(accessionCode, (definition as ExportDocumentTask).ReportId, scheduler, cacheOrigin);
      }

      return new PersistentTask(policy, definition, data);
    }

    /// <summary>
    /// Creates persistent task.
    /// </summary>
    /// <param name="accessionCode">Task accession code.</param>
    /// <param name="data">Task data.</param>
    /// <returns>Returns persistent task.</returns>
    public static PersistentTask Create(string accessionCode, byte[] data)
    {
      ITaskDefinition definition = TaskDefinitionExtensions.FromData(accessionCode, data);

      // No scheduler is involved here, so the task has no policy.
      return new PersistentTask(null, definition, data);
    }

    /// <summary>
    /// Gets task policy. Constant.
    /// </summary>
    public ITaskPolicy Policy
    {
      get { return this._policy; }
    }

    /// <summary>
    /// Gets task definition. Constant.
    /// </summary>
    public ITaskDefinition Definition
    {
      get { return this._definition; }
    }

    /// <summary>
    /// Returns task source as byte array.
    /// </summary>
    /// <returns>Task source.</returns>
    public byte[] GetData()
    {
      return this._data;
    }

    /// <summary>
    /// Create task data from task definition.
    /// </summary>
    /// <param name="definition">Task definition.</param>
    /// <returns>Task data in Byte array.</returns>
    internal static Byte[] CreateData(ITaskDefinition definition)
    {
      // Gives callers the same bytes that the first Create stores, without building a task.
      return definition.GetData();
    }

    /// <summary>
    /// Creates task policy from query response.
    /// </summary>
    /// <param name="accessionCode">Task accession code.</param>
    /// <param name="reportId">Report identifier.</param>
    /// <param name="scheduler">Scheduler.</param>
    /// <param name="cacheOrigin">Cache origin.</param>
    /// <returns>Returns task policy.</returns>
    private static ITaskPolicy CreateTaskPolicy(string accessionCode, string reportId, IScheduler scheduler, DateTime cacheOrigin)
    {
      // Only the part before the first dot is sent to the query, for example "sales.v2" becomes
      // "sales". A value without a dot is kept whole, and null stays null.
      reportId = reportId != null ? reportId.Split('.')[0] : null;

      var response = scheduler.Select(new AccessionCodePolicyQuery(reportId, accessionCode));

      // Used when the scheduler returns nothing or a response without a cache policy: default
      // priority and the configured absolute expiration.
      ICachePolicy responseCachePolicy = response != null && response.CachePolicy != null
        ? response.CachePolicy
        : new Implementation.CachePolicy
          {
            Priority = Server.Caching.CacheItemPriority.Default,
            Expiration = new Implementation.ExpirationRule(
              Settings.CacheDefaultAbsoluteExpiration, null)
          };

      // A policy that has a null expiration rule is treated as having no duration at all.
      var responseExpirationRule = responseCachePolicy.Expiration ?? new Implementation.ExpirationRule((TimeSpan?)null, null);

      // The rule is evaluated against cacheOrigin. If the result is not an Expiration, an empty
      // one is used instead, so the task cache policy always gets a value.
      Expiration expirationResponse = responseExpirationRule.CreateExpiration(cacheOrigin) as Expiration ?? new Expiration(null, null);

      TaskDistribution taskDistribution = null;
      // When the response or its distribution is missing, taskDistribution stays null and the task
      // has no distribution.
      IDistribution responseDistribution = response != null ? response.Distribution : null;
      if (responseDistribution != null)
      {
        // E-mail entries without recipients are dropped. The remaining recipient lists are joined
        // into one comma-separated string with escaping.
        TaskEMailDistributiveMethod[] eMailDistributiveMethods = responseDistribution.Methods
          .OfType<EMailDistribution>()
          .Where(x => x.To != null)
          .Select(x =>
            new TaskEMailDistributiveMethod
              {
                To = x.To.JoinEscaped(','),
                Subject = x.Subject,
                MessageBody = x.MessageBody,
                AsLink = x.AsLink,
                AsAttachment = x.AsAttachment,
                BaseUri = x.BaseUri,
                AttachmentTemplate = x.AttachmentTemplate
              })
          .ToArray();

        // File-share entries with a null or empty path are dropped.
        TaskFileShareDistributiveMethod[] fileShareDistributiveMethods = responseDistribution.Methods
          .OfType<FileShareDistribution>()
          .Where(x => !String.IsNullOrEmpty(x.Path))
          .Select(x =>
            new TaskFileShareDistributiveMethod
            {
              ExtensionBehavior = x.ExtensionBehavior,
              ExistingBehavior = x.ExistingBehavior,
              FileName = x.FileName,
              Password = x.Password,
              Path = x.Path,
              User = x.User
            })
          .ToArray();

        // E-mail methods come first, then file-share methods. The array is empty, not null, when a
        // distribution exists but no entry qualifies.
        taskDistribution = new TaskDistribution
        {
          Methods =
            eMailDistributiveMethods.Concat<ITaskDistributiveMethod>(fileShareDistributiveMethods).ToArray()
        };
      }
      
      // The cache priority comes from the chosen cache policy, and the expiration is the one
      // computed from cacheOrigin.
      return new TaskPolicy(
        new TaskCachePolicy(
          responseCachePolicy.Priority,
          expirationResponse),
        taskDistribution);
    }
  }
}
