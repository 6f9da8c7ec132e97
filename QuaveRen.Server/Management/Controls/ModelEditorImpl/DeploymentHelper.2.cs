/*
 * Turns an in-memory semantic model into bytes, then either validates those bytes or stores them
 * through SemanticModelStorageDataSource, and reports the outcome as a DeploymentResult with
 * timestamped messages, a status and a summary note. Validate and Deploy share the same
 * serialization step and the same status rule: any error gives Error, otherwise any warning gives
 * Warning, otherwise Success. After a deployment without errors, and on ValidateReports for a
 * stored model, ValidateReportConnections checks each report bound to the model. Reports that
 * still validate are moved to the model document's current version, while reports with fatal
 * errors keep their old version and produce a warning. ResourceProvider passes the model to the
 * report validator, looked up by its exact type.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using QuaveRen.DataModel.Providers.Relational;
using QuaveRen.DataModel.Providers.Relational.Queries;
using QuaveRen.DataModel.Queries;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.RelationalModel.Definition;
using QuaveRen.Server.Data.Querying;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensibility.Mapping;
using QuaveRen.Server.Management.Core.Logging;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Directory;
using QuaveRen.Server.Management.Services;
using QuaveRen.Server.Management.Storage;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing.Impl;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Transpiling;
using QuaveRen.Server.Validation;
using TeslaDb.Common;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using System;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
  internal static class DeploymentHelper
  {
    /// <summary>
    /// Validation messages pass through Truncate before conversion, so each group keeps at most 99
    /// entries plus a count line. The user context is wrapped in a delegate, so the service lookup
    /// runs only if ValidateModel invokes it.
    /// </summary>
    public static DeploymentResult Validate(string name, DataModel.SemanticModeling.Definition.SemanticModel model)
    {
      // The start and end timestamps record only the local time of day, not the date.
      List<Message> messages = new List<Message> { new Message { MessageType = MessageType.Message, Text = @"Model validation started at: " + DateTime.Now.TimeOfDay }, new Message { MessageType = MessageType.Message, Text = string.Format("Model name: {0}.", name) } };
      byte[] modelContent;
      using (MemoryStream stream = new MemoryStream())
      {
        // The model is written to a memory stream and copied out with ToArray, so the bytes stay
        // usable after the stream is disposed.
        var semanticModelDefinition = new DataModel.SemanticModeling.SemanticModelDefinition(model);
        semanticModelDefinition.Save(stream);
        modelContent = stream.ToArray();
      }
      var userProvider = new Func<UserContext>(() => ServiceFactory.Get<Management.Servicing.IUserContextProvider>().GetUserContext()); 
      var result = QuaveRen.Server.Validation.ValidateImpl.ValidateModel(modelContent, userProvider).Truncate();
      messages.AddRange(result.ToMessages());
      messages.Add(new Message { MessageType = MessageType.Message, Text = @"Model validation completed at: " + DateTime.Now.TimeOfDay });
      DeploymentStatus deploymentStatus = DeploymentStatus.Success;
      string resumeNote = "Model validation successfully completed.";
      // Errors take precedence over warnings: a result that has both is reported as Error.
      if (result.Errors.Count > 0)
      {
        deploymentStatus = DeploymentStatus.Error;
        resumeNote = "Model validation failed.";
      }
      else if (result.Warnings.Count > 0)
      {
        deploymentStatus = DeploymentStatus.Warning;
        resumeNote = "Model validation completed with warnings.";
      }
      return new DeploymentResult { Messages = messages.ToArray(), ResumeNote = resumeNote, Status = deploymentStatus };
    }

    /// <summary>
    /// Unlike Validate, the result here is not truncated, and the outcome can come from either the
    /// returned ValidationResult or a thrown exception. Messages are ordered as follows: the two
    /// header lines, then report warnings or exception text, then the completion line, then the
    /// validation messages.
    /// </summary>
    public static DeploymentResult Deploy(DataModel.SemanticModeling.Definition.SemanticModel model, string modelId, string name, string comment)
    {
      List<Message> messages = new List<Message> { new Message { MessageType = MessageType.Message, Text = @"Model deployment started at: " + DateTime.Now.TimeOfDay }, new Message { MessageType = MessageType.Message, Text = string.Format("Model name: {0}", name) } };
      byte[] modelContent;
      using (MemoryStream stream = new MemoryStream())
      {
        var semanticModelDefinition = new DataModel.SemanticModeling.SemanticModelDefinition(model);
        semanticModelDefinition.Save(stream);
        modelContent = stream.ToArray();
      }
      DeploymentStatus deploymentStatus;
      string resumeNote;
      // The result starts as null, so a non-validation failure inside Insert appends no validation
      // messages.
      ValidationResult result = null;
      try
      {
        result = SemanticModelStorageDataSource.Insert(modelContent, modelId, name, comment);
        deploymentStatus = DeploymentStatus.Success;
        resumeNote = "Model deployment successfully completed.";
        if (result.Errors.Count > 0)
        {
          deploymentStatus = DeploymentStatus.Error;
          resumeNote = "Model didn't pass the validation.";
        }
        else
        {
          if (result.Warnings.Count > 0)
          {
            deploymentStatus = DeploymentStatus.Warning;
            resumeNote = "Model deployment completed with warnings.";
          }
          // Reports are rebound only when the stored model has no errors, and the id comes from
          // model.Id rather than the modelId parameter. Because this call sits inside the try
          // block, an exception here is reported as "Model deployment failed." even though Insert
          // already returned.
          messages.AddRange(ValidateReportConnections(model.Id.ToString(), model));
        }
      }
      catch (ValidationException e)
      {
        deploymentStatus = DeploymentStatus.Error;
        resumeNote = "Model didn't pass the validation.";
        // A ValidationException carries its own result, which is appended after the completion
        // line in the same way as a returned result.
        result = e.Result;
      }
      catch (Exception e)
      {
        deploymentStatus = DeploymentStatus.Error;
        resumeNote = "Model deployment failed.";
        // Only the exception text is added here. If the failure happened after Insert returned,
        // result is non-null and its messages are still appended below.
        messages.Add(new Message { MessageType = MessageType.Error, Text = e.Message });
      }
      messages.Add(new Message { MessageType = MessageType.Message, Text = @"Model deployment completed at: " + DateTime.Now.TimeOfDay });
      if (result != null)
        messages.AddRange(result.ToMessages());
      return new DeploymentResult { Messages = messages.ToArray(), ResumeNote = resumeNote, Status = deploymentStatus };
    }

    /// <summary>
    /// Checks reports against the stored copy of the model, not an in-memory one. If Download
    /// returns null, the messages array is empty, and Status and ResumeNote keep their default
    /// values.
    /// </summary>
    public static DeploymentResult ValidateReports(string modelId)
    {
      var stream = SemanticModelStorageDataSource.Download(modelId);
      Message[] messages = new Message[0];
      if (stream != null)
      {
        var semanticModel = new DataModel.SemanticModeling.SemanticModelDefinition(stream);
        messages = ValidateReportConnections(modelId, semanticModel.Model).ToArray();
      }
      return new DeploymentResult() { Messages = messages};
    }

    /// <summary>
    /// Returns an empty list when the model document is not found or has no reports. A single
    /// validator, built over a ResourceProvider that holds only the model, checks every report in
    /// turn.
    /// </summary>
    private static IEnumerable<Message> ValidateReportConnections(string modelId, DataModel.SemanticModeling.Definition.SemanticModel model)
    {
      var result = new List<Message>();
      using (var documentSession = ServiceFactory.Get<IDocumentSession>())
      {
        var modelDocument = documentSession.FindModel(modelId);
        if (modelDocument == null)
          return result;
        var modelVersion = modelDocument.Version;
        var reports = documentSession.GetReportsByModelId(modelId);
        if (reports == null || reports.Length == 0)
          return result;
        var reportValidator = ValidatorFactory.CreateValidator(ResourceType.Report, new ResourceProvider(model), null);
        foreach (var report in reports)
        {
          var stream = documentSession.GetContent(report);
          // A report without content is skipped silently and keeps its current model version.
          if (stream == null)
            continue;
          var reportValidationResult = reportValidator.Validate(stream);
          // A report with fatal errors keeps its old ModelVersion and adds only a warning that
          // names it.
          if (reportValidationResult.HasFatalErrors)
          {
            result.Add(new Message { MessageType = MessageType.Warning, Text = string.Format("The '{0}' report was broken by your changes, therefore it is still bound to the old version of this model so that users can view this report without errors. For more information about this warning, see the 'Model Breaking Changes' topic in the help.", report.Value.Name) });
            continue;
          }
          // Rebinding sets the report's version to the model document's Version, and ApplyChanges
          // is called after each report rather than once at the end.
          report.Value.ModelVersion = modelVersion;
          documentSession.Update(report.Id, report.Value, "Fixed model version.", true);
          documentSession.ApplyChanges();
        }
      }
      return result;
    }

    /// <summary>
    /// Resources are keyed by their runtime type, so Get&lt;T&gt; finds one only when T is exactly
    /// that type; asking for a base class or an interface returns null. Null resources are dropped,
    /// and two resources of the same type would make ToDictionary throw.
    /// </summary>
    private class ResourceProvider : IServiceProvider
    {
      private readonly IDictionary<Type, object> _resources;

      public ResourceProvider(params object[] resources)
      {
        _resources = resources
          .Where(x => x != null)
          .ToDictionary(x => x.GetType(), x => x);
      }

      public T Get<T>() where T : class
      {
        object result;
        // On a miss, TryGetValue leaves result as null, so Get returns null instead of throwing.
        _resources.TryGetValue(typeof(T), out result);
        return result as T;
      }
    }
  }

  internal sealed class DeploymentResult
  {
    internal Message[] Messages { get; set; }

    internal DeploymentStatus Status { get; set; }

    internal string ResumeNote { get; set; }

    internal DataModel.SemanticModeling.Definition.SemanticModel Model{ get; set; }
  }
}
