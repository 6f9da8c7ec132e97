/*
 * Validates and deploys semantic models for the model editor and reports each outcome as a
 * DeploymentResult holding a message log, a status and a one-line summary. Both paths first
 * serialize the model with SemanticModelDefinition. Validate hands the bytes to the validator,
 * while Deploy stores them through SemanticModelStorageDataSource. After an error-free deployment,
 * and in ValidateReports, each report of the model is checked against it and moved to the stored
 * model's version when it still validates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Management.Data;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Validation;
using TeslaDb.Common;

namespace QuaveRen.Server.Management.Controls.ModelEditorImpl
{
  /// <summary>
  /// The helpers shown never set Model, and ValidateReports sets only Messages, so Status keeps its
  /// default there.
  /// </summary>
  internal sealed class DeploymentResult
  {
    internal Message[] Messages { get; set; }
    internal DeploymentStatus Status { get; set; }
    internal string ResumeNote { get; set; }
    internal SemanticModel Model { get; set; }
  }

  internal static class DeploymentHelper
  {
    /// <summary>
    /// Checks the model without storing it. Status is Error if any error remains, else Warning if
    /// any warning remains, else Success. Truncation keeps a non-empty list non-empty, so these
    /// counts still tell whether errors or warnings exist.
    /// </summary>
    public static DeploymentResult Validate(string name, SemanticModel model)
    {
      var messages = new List<Message>();
      messages.Add(new Message {MessageType = MessageType.Message, Text = "Model validation started at: " + DateTime.Now.TimeOfDay});
      messages.Add(new Message {MessageType = MessageType.Message, Text = string.Format("Model name: {0}.", name)});
      
      // This is the same list object as messages, so entries added under either name go into one
      // log.
      List<Message> buildMessages = messages;
      byte[] syntaxModel;
      using (var ms = new MemoryStream())
      {
        new SemanticModelDefinition(model).Save(ms);
        syntaxModel = ms.ToArray();
      }
      Func<UserContext> getUserContext =
        () => ServiceFactory.Get<IUserContextProvider>().GetUserContext();

      var result = ValidationExtension.Truncate(ValidateImpl.ValidateModel(syntaxModel, getUserContext));
      buildMessages.AddRange(result.ToMessages());
      buildMessages.Add(new Message {MessageType = MessageType.Message, Text = "Model validation completed at: " + DateTime.Now.TimeOfDay});

      DeploymentStatus status = DeploymentStatus.Success;
      string resumeNote = "Model validation successfully completed.";

      if (result.Errors.Count > 0)
      {
        status = DeploymentStatus.Error;
        resumeNote = "Model validation failed.";
      }
      else if (result.Warnings.Count > 0)
      {
        status = DeploymentStatus.Warning;
        resumeNote = "Model validation completed with warnings.";
      }

      return new DeploymentResult
      {
        Messages = buildMessages.ToArray(),
        ResumeNote = resumeNote,
        Status = status
      };
    }

    /// <summary>
    /// Stores the model and reports the outcome. A ValidationException counts as a failed
    /// validation and its result is logged. Any other exception adds only its text as an error and
    /// leaves no result to log. Reports are rechecked only when the insert returns without errors.
    /// </summary>
    public static DeploymentResult Deploy(SemanticModel model, string modelId, string name, string comment)
    {
      var deploymentMessage = new List<Message>();
      deploymentMessage.Add(new Message {MessageType = MessageType.Message, Text = "Model deployment started at: " + DateTime.Now.TimeOfDay});
      deploymentMessage.Add(new Message {MessageType = MessageType.Message, Text = "Model name: " + name});
      List<Message> messages = deploymentMessage;

      byte[] syntaxModel;
      using (var ms = new MemoryStream())
      {
        new SemanticModelDefinition(model).Save(ms);
        syntaxModel = ms.ToArray();
      }

      DeploymentStatus status;
      string resumeNote;
      ValidationResult result = null;
      try
      {
        result = SemanticModelStorageDataSource.Insert(syntaxModel, modelId, name, comment);
        status = DeploymentStatus.Success;
        resumeNote = "Model deployment successfully completed.";
        if (result.Errors.Count > 0)
        {
          status = DeploymentStatus.Error;
          resumeNote = "Model didn't pass the validation.";
        }
        else
        {
          if (result.Warnings.Count > 0)
          {
            status = DeploymentStatus.Warning;
            resumeNote = "Model deployment completed with warnings.";
          }
          // The report check uses the id inside the model, not the modelId argument.
          messages.AddRange(ValidateReportConnections(model.Id.ToString(), model));
        }
      }
      catch (ValidationException exception)
      {
        status = DeploymentStatus.Error;
        resumeNote = "Model didn't pass the validation.";
        result = exception.Result;
      }
      catch (Exception exception)
      {
        status = DeploymentStatus.Error;
        resumeNote = "Model deployment failed.";
        messages.Add(new Message {MessageType = MessageType.Error, Text = exception.Message});
      }
      // This line goes in before the validation messages, so in the log it comes ahead of the
      // insert's errors and warnings.
      messages.Add(new Message {MessageType = MessageType.Message, Text = "Model deployment completed at: " + DateTime.Now.TimeOfDay});
      if (result != null)
        messages.AddRange(result.ToMessages());

      return new DeploymentResult
               {
                 Messages = messages.ToArray(),
                 ResumeNote = resumeNote,
                 Status = status
               };
    }

    /// <summary>
    /// When nothing is downloaded, Messages is an empty array rather than null.
    /// </summary>
    public static DeploymentResult ValidateReports(string modelId)
    {
      var stream = SemanticModelStorageDataSource.Download(modelId);
      var msg = new Message[0];

      if (stream != null)
      {
        var model = (new SemanticModelDefinition(stream)).Model;
        msg = ValidateReportConnections(modelId, model).ToArray();
      }

      return new DeploymentResult { Messages = msg };
    }

    /// <summary>
    /// Returns no messages when the model document or its reports are missing. A report whose
    /// content is null is skipped. Otherwise, a fatal error leaves the report on its old version
    /// and adds a warning naming it. Without one, the report is set to the stored document's
    /// version, and changes are applied once per report.
    /// </summary>
    private static IEnumerable<Message> ValidateReportConnections(string modelId, SemanticModel model)
    {
      var messages = new List<Message>();
      using (var session = ServiceFactory.Get<TeslaDb.Common.IDocumentSession>())
      {
        var modelDoc = session.FindModel(modelId);

        if (modelDoc == null)
          return messages;

        var modelVersion = modelDoc.Version;

        var reports = session.GetReportsByModelId(modelId);

        //if no one report then no reason to validate
        if (reports == null || reports.Length == 0)
          return messages;

        var validator = ValidatorFactory.CreateValidator(ResourceType.Report, new ResourceProvider(model), null);

        foreach (var report in reports)
        {
          var file = session.GetContent(report);
          if (file != null)
          {
            var validationResult = validator.Validate(file);
            if (validationResult.HasFatalErrors)
            {
              messages.Add(new Message
              {
                MessageType = MessageType.Warning,
                Text = string.Format(
                  "The '{0}' report was broken by your changes, therefore it is still bound to the old version of this model so that users can view this report without errors. For more information about this warning, see the 'Model Breaking Changes' topic in the help.",
                  report.Value.Name)
              });
            }
            else
            {
              report.Value.ModelVersion = modelVersion;
              session.Update(report.Id, report.Value, "Fixed model version.");
              session.ApplyChanges();
            }
          }
        }
      }
      return messages;
    }

    /// <summary>
    /// Service provider over a fixed set of objects, keyed by each object's exact runtime type.
    /// </summary>
    private class ResourceProvider : QuaveRen.Server.Servicing.IServiceProvider
    {
      private readonly IDictionary<Type, object> _resources;

      public ResourceProvider(params object[] resources)
      {
        // Null entries are dropped; two objects of the same runtime type make ToDictionary throw.
        _resources = resources.Where(x => x != null).ToDictionary(x => x.GetType(), x => x);
      }

      /// <summary>
      /// Matches only the exact registered type, so asking for an interface or base type returns
      /// null.
      /// </summary>
      public T Get<T>() where T : class
      {
        object value;
        _resources.TryGetValue(typeof (T), out value);
        return (T) value;
      }
    }
  }

  internal static class ValidationExtension
  {
    /// <summary>
    /// Errors come before warnings; the sequence is lazy and reads the lists only when it is
    /// enumerated.
    /// </summary>
    internal static IEnumerable<Message> ToMessages(this ValidationResult source)
    {
      Func<MessageType, Func<string, Message>> createMessage =
                  messageType => text => new Message {Text = text, MessageType = messageType};

      return source.Errors.Select(createMessage(MessageType.Error))
                    .Concat(source.Warnings.Select(createMessage(MessageType.Warning)));

    }

    /// <summary>
    /// Public and writable, so a change affects every later call to the one-argument Truncate.
    /// </summary>
    public static int DefaultMaxMessageGroupSize = 99;

    public static ValidationResult Truncate(this ValidationResult source)
    {
      return source.Truncate(DefaultMaxMessageGroupSize);
    }

    /// <summary>
    /// Shortens the lists of the clone only when one exceeds the size by more than one. With size
    /// 99, 150 errors become the first 99 plus "51 more errors.", 100 entries in all, while exactly
    /// 100 errors stay as they are.
    /// </summary>
    public static ValidationResult Truncate(this ValidationResult source, int messageGroupSize)
    {
      var destination = source.Clone();

      Action<List<string>, string> truncate = (list, kind) =>
      {
        var length = list.Count - messageGroupSize;

        if (length > 1)
        {
          list.RemoveRange(messageGroupSize, length);
          list.Add(string.Format("{0} more {1}.", length, kind));
        }
      };

      truncate(destination.Errors, "errors");
      truncate(destination.Warnings, "warnings");

      return destination;
    }
  }
}
