/*
 * Defines the shared fields of tasks that query a data set, and a generic formatter that copies
 * those fields to and from string key-value pairs. SetProperties fills a task from a dictionary,
 * and EnumerateProperties writes the pairs back out. EnumerateProperties takes a much shorter path
 * when isAccession is set.
 */
namespace QuaveRen.Server.Implementation
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using Execution;
  using Serialization.Tasks;

  [Serializable]
  public abstract class DataSetQueryTask : ITaskDefinition
  {
    /// <summary>
    /// Starts AllowedAgents as an empty collection. The private setter means callers add agent ids
    /// to it rather than replace it.
    /// </summary>
    protected DataSetQueryTask()
    {
      AllowedAgents = new Collection<Guid>();
    }

    public string Query { get; set; }

    public string Parameters { get; set; }

    public string UserName { get; set; }

    public string Password { get; set; }

    public string UrlTemplate { get; set; }

    public string UserContext { get; set; }

    public ICollection<Guid> AllowedAgents { get; private set; }
  }

  /// <summary>
  /// TTask must derive from DataSetQueryTask and have a parameterless constructor, so one formatter
  /// serves every concrete query task type.
  /// </summary>
  internal abstract class DataSetQueryTaskFormatter<TTask> : TaskDefinitionFormatter<TTask>
    where TTask : DataSetQueryTask, new()
  {
    protected const string ParametersProperty = "Parameters";
    protected const string QueryProperty = "Query";
    protected const string UserNameProperty = "UserName";
    protected const string PasswordProperty = "Password";
    protected const string UserContextProperty = "UserContext";

    protected override void SetProperties(TTask task, IDictionary<string, string> properties)
    {
      // Base fields are set first, then each string field is read under its own key.
      base.SetProperties(task, properties);
      task.Query = properties.GetValue<string>(QueryProperty);
      task.Parameters = properties.GetValue<string>(ParametersProperty);
      task.UserName = properties.GetValue<string>(UserNameProperty);
      task.Password = properties.GetValue<string>(PasswordProperty);
      task.UrlTemplate = properties.GetValue<string>(UrlTemplateProperty);
      task.UserContext = properties.GetValue<string>(UserContextProperty);
    }

    protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(TTask task, bool isAccession)
    {
      // In accession mode a single pair is produced, with an empty key and a freshly generated
      // Guid, so no task field is written and two calls never give equal output.
      if (isAccession)
      {
        yield return new KeyValuePair<string, string>(string.Empty, Guid.NewGuid().ToString());
        yield break;
      }

      // Only AllowedAgents has null replaced by an empty string; the other values are passed on as
      // they are, null included.
      yield return new KeyValuePair<string, string>("AllowedAgents", task.GetAllowedAgentsString() ?? string.Empty);
      yield return new KeyValuePair<string, string>(QueryProperty, task.Query);
      yield return new KeyValuePair<string, string>(UserNameProperty, task.UserName);
      yield return new KeyValuePair<string, string>(PasswordProperty, task.Password);
      yield return new KeyValuePair<string, string>(ParametersProperty, task.Parameters);
      yield return new KeyValuePair<string, string>("UrlTemplate", task.UrlTemplate);
      yield return new KeyValuePair<string, string>(UserContextProperty, task.UserContext);
    }
  }
}
