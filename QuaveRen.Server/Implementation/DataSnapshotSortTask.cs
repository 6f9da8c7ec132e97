/*
 * Holds the report, document and sort state for sorting a data snapshot, plus a formatter that
 * converts such a task to and from string key-value pairs. SetProperties reads a task back, and
 * EnumerateProperties writes one out; what it writes depends on isAccession.
 */
namespace QuaveRen.Server.Implementation
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using Execution;
  using Serialization.Tasks;

  [Serializable]
  public class DataSnapshotSortTask : ITaskDefinition
  {
    public DataSnapshotSortTask()
    {
      AllowedAgents = new Collection<Guid>();
    }

    public string ReportId { get; set; }

    public string DocumentId { get; set; }

    public string SortState { get; set; }

    public string UrlTemplate { get; set; }

    public ICollection<Guid> AllowedAgents { get; private set; }
  }

  internal class DataSnapshotSortTaskFormatter : TaskDefinitionFormatter<DataSnapshotSortTask>
  {
    private const string ReportIdProperty = "ReportId";
    private const string DocumentIdProperty = "DocumentId";
    private const string SortStateProperty = "SortState";

    public override string TaskTypeName => "DataSnapshotSort";

    protected override void SetProperties(DataSnapshotSortTask task, IDictionary<string, string> properties)
    {
      // Base fields are set first, then the four task fields are each read by their key.
      base.SetProperties(task, properties);
      task.ReportId = properties.GetValue<string>(ReportIdProperty);
      task.UrlTemplate = properties.GetValue<string>(UrlTemplateProperty);
      task.DocumentId = properties.GetValue<string>(DocumentIdProperty);
      task.SortState = properties.GetValue<string>(SortStateProperty);
    }
    /// <summary>
    /// In accession mode only ReportId, DocumentId and SortState are produced. For example,
    /// ReportId "r1", a null DocumentId and SortState "asc" give "r1", an empty string and "asc".
    /// Otherwise UrlTemplate and AllowedAgents are added, with null turned into an empty string;
    /// ReportId is never substituted.
    /// </summary>
    protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(DataSnapshotSortTask task, bool isAccession)
    {
      yield return new KeyValuePair<string, string>(ReportIdProperty, task.ReportId);
      if (!isAccession)
      {
        yield return new KeyValuePair<string, string>("UrlTemplate", task.UrlTemplate ?? string.Empty);
      }
      yield return new KeyValuePair<string, string>(DocumentIdProperty, task.DocumentId ?? string.Empty);
      yield return new KeyValuePair<string, string>(SortStateProperty, task.SortState ?? string.Empty);
      if (!isAccession)
      {
        yield return new KeyValuePair<string, string>("AllowedAgents", task.GetAllowedAgentsString() ?? string.Empty);
      }
    }
  }
}
