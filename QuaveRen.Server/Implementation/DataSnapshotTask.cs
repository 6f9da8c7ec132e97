/*
 * Carries the URL template, data definition, data parameters and report id of a data snapshot
 * task, with AllowedAgents starting as an empty collection that callers fill.
 */
namespace QuaveRen.Server.Implementation
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using Execution;

  [Serializable]
  public class DataSnapshotTask : ITaskDefinition
  {
    public DataSnapshotTask()
    {
      AllowedAgents = new Collection<Guid>();
    }

    public string UrlTemplate { get; set; }

    public string DataDefinition { get; set; }

    public string DataParameters { get; set; }

    public string ReportId { get; set; }

    public ICollection<Guid> AllowedAgents { get; private set; }
  }
}
