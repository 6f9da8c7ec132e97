/*
 * Generates a semantic model from a relational database, stores it and audits the creation.
 * ExecuteImpl builds a data source view from the task's provider, connection string, timeout and
 * unit names, optionally discovering relations. It turns that view into a semantic model with a
 * many-to-many table finder. It uploads the serialized model through a REST storage client, logs a
 * Generated audit record, and returns the model's id as a URI result.
 */
using System.Collections.Generic;
using System.Data.OracleClient;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Permissions;
using QuaveRen.DataModel.RelationalProvider;
using QuaveRen.DataModel.RelationalProvider.Data;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Extensibility.Generation;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Implementation;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Runner.Resources;
using TeslaDb.Common;

namespace QuaveRen.Server.Runner.Executing.SemanticModeling
{
  internal class ModelGenerator : GenericExecutor<GenerateModelTask>
  {
    /// <summary>
    /// When set, this client is used instead of one created from the auth token.
    /// </summary>
    public IRestStorageClient RestClient { get; set; }

    protected override ExecutorResult ExecuteImpl()
    {
      var task = Task;
      var model = Generate(task.Provider, task.ConnectionString, task.CommandTimeout, task.Units, task.FindRelations);
      var modelId = Save(model, task.Name, task.Author, task.Comment);
      Audit(task, modelId);
      return UriResult(modelId);
    }

    /// <summary>
    /// These asserts let provider drivers use the network, environment, files, configuration and
    /// native code from inside the restricted sandbox.
    /// </summary>
    [EnvironmentPermission(SecurityAction.Assert, Unrestricted = true)]
    [OraclePermission(SecurityAction.Assert, Unrestricted = true)]
    [DnsPermission(SecurityAction.Assert, Unrestricted = true)]
    [SocketPermission(SecurityAction.Assert, Unrestricted = true)]
    [SecurityPermission(SecurityAction.Assert, UnmanagedCode = true)]
    [SqlClientPermission(SecurityAction.Assert, Unrestricted = true)]
    [FileIOPermission(SecurityAction.Assert, Unrestricted = true)]
    [System.Configuration.ConfigurationPermission(SecurityAction.Assert, Unrestricted = true)]
    private static DataModel.SemanticModeling.SemanticModelDefinition Generate(string provider, string connectionString, int? commandTimeout, IEnumerable<Unit> units, bool findRelations)
    {
      const string dataSourceName = "DataSource";
      var dataSource = new RelationalDataSource(dataSourceName, provider, connectionString);
      var dataSourceView = DataSourceViewManager.GenerateDataSourceView(dataSource, commandTimeout, true, findRelations, units.Select(x => x.Name).ToArray());
      var semanticModel = SemanticModelManager.Generate(dataSourceView, x => x.Add(new ManyToManyTableFinder()), null);
      // A given timeout is stored as the CommandTimeout custom property, reusing an existing
      // property if present. With null, the generated properties are left unchanged.
      if (commandTimeout != null)
      {
        var property = semanticModel.CustomProperties.Find("CommandTimeout");
        if (property == null)
        {
          property = new CustomProperty("CommandTimeout");
          semanticModel.CustomProperties.Add(property);
        }
        property.Value = commandTimeout;
      }
      return new DataModel.SemanticModeling.SemanticModelDefinition(semanticModel);
    }

    private string Save(DataModel.SemanticModeling.SemanticModelDefinition modelDefinition, string name, string author, string comment)
    {
      using (var stream = new MemoryStream())
      {
        modelDefinition.Save(stream);
        // Rewinding after the write lets the upload read the whole serialized model.
        stream.Seek(0, SeekOrigin.Begin);
        // The returned id comes from the model itself, not from the upload call.
        var modelId = modelDefinition.Model.Id.ToString();
        var client = RestClient ?? Storage.CreateRestClient(AuthToken);
        var description = string.Format(Resources.SR.CreatedBy, author);
        // Validation is skipped on upload, and the description is built from the author through a
        // resource format string.
        client.Upload<Model>(DocumentId.Null, stream, new UploadOptions { Name = name, Comment = comment, SkipValidation = true, Description = description });
        return modelId;
      }
    }

    /// <summary>
    /// The audit record uses the work's accession code as its id and always reports model version
    /// 1.
    /// </summary>
    private void Audit(GenerateModelTask task, string modelId)
    {
      var auditingService = Site.Get<IAuditingService>();
      auditingService.Log(new AuditRecord
      {
        Id = WorkDefinition.AccessionCode,
        OperationContext = new UserOperationContext
        {
          ActionType = AuditActionType.Generated,
          ResourceInfo = new ModelResourceInfo {ResourceName = task.Name, ResourceId = modelId, ModelVersion = "1"}
        }
      });
    }
  }
}
