/*
 * Checks uploaded server documents (reports, semantic models, assembly resources, themes, styles,
 * style sheets, schedule and shared policy templates) and returns a ValidationResult. The static
 * entry points build an instance around a UserKeyResolver that wraps the caller's user-context
 * delegate. The instance method unzips the bytes, picks a ResourceType from the document's runtime
 * type, and hands a MemoryStream over the bytes to a validator from ValidatorFactory. Validators
 * built by CreateValidator get their dependencies through a ResourceProvider holding the resolver
 * and, for some reports, a model or assembly stream loaded from the storage session. Semantic
 * reports can also have their ModelVersion rewritten to the newest model version they validate
 * against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Security;
using QuaveRen.Server.Serialization;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Validation.Resources;
using QuaveRen.Server.Validation.Servicing;
using TeslaDb.Common;

namespace QuaveRen.Server.Validation
{
    /// <summary>
    /// The constructor is private, so instances come only from the static methods below, one per
    /// call, and no state is shared between validations.
    /// </summary>
    public class ValidateImpl
    {
        /// <summary>
        /// Passed to every validator built by CreateValidator, where it is registered under the
        /// IUserKeysResolver type.
        /// </summary>
        private readonly IUserKeysResolver _userKeysResolver;

        #region Static Communication API
        /// <summary>
        /// Validates model.
        /// </summary>
        /// <param name="data">Model document data represented as a byte stream.</param>
        /// <param name="userContextProvider">Instance implementing <see cref="UserContext"/> method(s).</param>
        /// <returns><see cref="ValidationResult"/></returns>
        public static ValidationResult ValidateModel(byte[] data,  Func<UserContext> userContextProvider)
        {
            // The delegate is not invoked here; UserKeyResolver calls it each time keys or a
            // connection string are requested, so the context is read at validation time.
            var validator = new ValidateImpl(new UserKeyResolver(userContextProvider));
            return validator.ValidateModel(data);
        }

        /// <summary>
        /// Validates resource.
        /// </summary>
        /// <param name="document"><see cref="Document"/></param>
        /// <param name="resource">Resource document data represented as byte stream.</param>
        /// <param name="storageSession"><see cref="IDocumentSession"/></param>
        /// <param name="userContextProvider">Instance implementing <see cref="UserContext"/> method(s).</param>
        /// <returns><see cref="ValidationResult"/></returns>
        public static ValidationResult Validate(Document document, byte[] resource, IDocumentSession storageSession, Func<UserContext> userContextProvider)
        {
            // Same setup as ValidateModel; the storage session is used only by report validation
            // to load models and assemblies.
            var validator = new ValidateImpl(new UserKeyResolver(userContextProvider));
            return validator.Validate(document, resource, storageSession);
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Instantiates a new instance of the validator.
        /// </summary>
        /// <param name="userKeysResolver">Instance implementing <see cref="IUserKeysResolver"/>. </param>
        private ValidateImpl(IUserKeysResolver userKeysResolver)
        {
            this._userKeysResolver = userKeysResolver;
        }
        #endregion

        #region Validation Methods
        /// <summary>
        /// Validate resources.
        /// </summary>
        /// <param name="document"><see cref="Document"/></param>
        /// <param name="resource">Resource document data represented as byte stream.</param>
        /// <param name="storageSession"><see cref="IDocumentSession"/></param>
        private ValidationResult Validate(Document document, byte[] resource, IDocumentSession storageSession)
        {
            // Null arguments throw before decompression; unsupported report types later throw
            // NotSupportedException rather than returning a fatal result.
            if (document == null)
                throw new ArgumentNullException("document");
            if (resource == null)
                throw new ArgumentNullException("resource");

            // Every branch below works on the decompressed bytes, including the Resource branch
            // that returns early for other MIME types.
            resource = resource.DecompressGZip();

            // Reports need the storage session to resolve their model or assembly, so they take a
            // separate path.
            var reportDescription = document as QuaveRen.Server.Documents.Report;
            if (reportDescription != null)
                return ValidateReport(reportDescription, resource, storageSession);
            if (document is Model)
                return ValidateModel(resource);
            var resourceDescription = document as Resource;
            if (resourceDescription != null)
            {
                // Only resources with this exact, case-sensitive MIME type are validated as
                // assemblies; any other resource gets a newly constructed ValidationResult without
                // its bytes being inspected.
                if (!string.Equals(resourceDescription.MimeType, "application/x-microsoft.net.object.binary",
                    StringComparison.Ordinal))
                    return new ValidationResult();
                return ValidateAssembly(resource);
            }
            if (document is Theme)
                return Validate(ResourceType.Theme, resource);
            if (document is ReportStyle)
                return Validate(ResourceType.Style, resource);
            // The upload and update handlers pass the template as a SharedPolicyTemplate.
            if (document is ScheduleTemplate || document is SharedPolicyTemplate)
            {
                try
                {
                    // A template is accepted when it deserializes to a non-null object; a null
                    // result gives InvalidSharedPolicyTemplate, and any exception from the
                    // deserializer gives UnknownSharedPolicyTemplateContent with the exception's
                    // message.
                    return SharedPolicyTemplateDataSerializer.Deserialize(new MemoryStream(resource)) != null
                        ? ValidationResult.Success
                        : ValidationResult.FatalError(SR.ResourceManager, "InvalidSharedPolicyTemplate");
                }
                catch (Exception ex)
                {
                    return ValidationResult.FatalError(SR.ResourceManager,
                        "UnknownSharedPolicyTemplateContent", ex.Message);
                }
            }

            if (document is QuaveRen.Server.Documents.StyleSheet)
                return Validate(ResourceType.StyleSheet, resource);

            // Any other document type yields a fatal UnsupportedDocumentType result instead of an
            // exception.
            return ValidationResult.FatalError(SR.ResourceManager, "UnsupportedDocumentType");
        }

        /// <summary>
        /// Validates report bytes according to the report's type: semantic reports against stored
        /// model versions, Stryker and classic reports through the session, and code-based reports
        /// against their assembly resource.
        /// </summary>
        private ValidationResult ValidateReport(QuaveRen.Server.Documents.Report report, byte[] resource, IDocumentSession session)
        {
            IResourceValidator validator;
            IDocumentEnvelope<Model> modelEnv;
            var resourceType = GetResourceType(report);
            switch (resourceType)
            {
                case (ResourceType.SemanticReport):
                    try
                    {
                        // A missing model and a lookup that throws are both reported as a binding
                        // error for the report's model id and version.
                        modelEnv = session.FindModel(report.ModelId);
                        if (modelEnv == null)
                            throw new Exception();
                    }
                    catch (Exception)
                    {
                        return GetReportBindingValidationError(report.ModelId, report.ModelVersion);
                    }
                    // Versions are tried from the stored model's current version downward, at
                    // least once, stopping at the first without fatal errors. Example: current
                    // version 5 and report.ModelVersion 3 try 5, 4, 3; if 5 fails and 4 passes,
                    // report.ModelVersion becomes 4. If none passes, the result for the last
                    // version tried is returned.
                    var version = modelEnv.Version;
                    ValidationResult validationResult;
                    do
                    {
                        // The key is used only to identify the missing version in the binding
                        // error below.
                        var key = StorageUtility.CreateKey(report.ModelId,
                            version.ToString(CultureInfo.InvariantCulture));
                        var model = session.GetCollection<Model>().Get(modelEnv.Id, version);
                        var modelContent = session.GetContent(model);
                        if (modelContent == null)
                            return GetReportBindingValidationError(key, version);
                        using (modelContent)
                        {
                            // The model definition is read from the content stream before it is
                            // disposed, and its SemanticModel object is what the validator
                            // receives through the ResourceProvider.
                            var modelDefinition = new SemanticModelDefinition(modelContent);
                            validator = 
                                CreateValidator(resourceType, modelDefinition.Model);
                        }
                        validationResult = validator.Validate(new MemoryStream(resource));
                        // continue jumps to the while condition, which decrements the version
                        // before the next attempt.
                        if (validationResult.HasFatalErrors)
                            continue;
                        // Writing the version back binds the report to the model version it
                        // actually validated against.
                        report.ModelVersion = version;
                        break;
                    }while (--version >= report.ModelVersion);

                    return validationResult;
                case (ResourceType.StrykerReport):
                case (ResourceType.ActiveReport):
                    // A model id is optional here; when present, the model must be found or a
                    // binding error is returned.
                    if (!string.IsNullOrEmpty(report.ModelId))
                    {
                        try
                        {
                            modelEnv = session.FindModel(report.ModelId);
                            if (modelEnv == null)
                                throw new Exception();
                        }
                        catch (Exception)
                        {
                            return GetReportBindingValidationError(report.ModelId, report.ModelVersion);
                        }
                    }
                    // This factory overload takes the session directly, so these validators do not
                    // get the ResourceProvider built by CreateValidator; validation runs after the
                    // switch.
                    validator = ValidatorFactory.CreateValidator(resourceType, session);
                    break;
                case (ResourceType.CodeBasedSectionReport):
                    var assemblyId = report.AssemblyResourceId;
                    // Code-based reports must name an assembly resource; without an id the result
                    // is a fatal NoAssemblyResourceId.
                    if (string.IsNullOrEmpty(assemblyId))
                        return ValidationResult.FatalError(SR.ResourceManager, "NoAssemblyResourceId");

                    IDocumentEnvelope<Resource> resourceDocumentEnvelope;
                    try
                    {
                        // A lookup that throws is reported as AssemblyNotFound, the same as a
                        // missing content stream below.
                        resourceDocumentEnvelope = session.Get<Resource>(assemblyId);
                    }
                    catch (Exception)
                    {
                        return ValidationResult.FatalError(SR.AssemblyNotFound);
                    }

                    var resourceContent = session.GetContent(resourceDocumentEnvelope);
                    if (resourceContent == null)
                        return ValidationResult.FatalError(SR.AssemblyNotFound);

                    // Validation runs inside this block, so the assembly content stream given to
                    // the validator is still open while the validator runs.
                    using (resourceContent)
                    {
                        validator = this.CreateValidator(resourceType, resourceContent);
                        using (var reportStream = new MemoryStream(resource))
                        {
                            return validator.Validate(reportStream);
                        }
                    }
                default:
                    // Unreachable for the four types GetResourceType returns; exceptions here
                    // propagate to the caller.
                    throw new NotSupportedException("Not supported resource type.");
            }
            // Reached only by the Stryker and classic branches through break.
            using (var reportStream = new MemoryStream(resource))
            { 
                return validator.Validate(reportStream); 
            }
        }
        
        private ValidationResult ValidateModel(byte[] resource)
        {
            return this.Validate(ResourceType.SemanticModel, resource);
        }

        private ValidationResult ValidateAssembly(byte[] resource) 
        { 
            return this.Validate(ResourceType.Assembly, resource); 
        }

        /// <summary>
        /// Resources are keyed by their runtime type, so a validator can fetch one with
        /// Get&lt;T&gt; only under its exact class, while the resolver is added under its interface
        /// type. Two resources of the same runtime type make the dictionary constructor throw.
        /// </summary>
        private IResourceValidator CreateValidator(ResourceType resourceType, params object[] resources)
        {
            var provider = new ResourceProvider(resources);
            // T is inferred from the field's declared type, so the key is IUserKeysResolver, not
            // UserKeyResolver.
            provider.Add(_userKeysResolver);
            return ValidatorFactory.CreateValidator(resourceType, provider, null);
        }

        /// <summary>
        /// Used for types that need no stored dependencies (models, assemblies, themes, styles and
        /// style sheets); the provider holds only the resolver.
        /// </summary>
        private ValidationResult Validate(ResourceType resourceType, byte[] resource)
        {
            IResourceValidator validator = CreateValidator(resourceType);
            using (var input = new MemoryStream(resource))
            { 
                return validator.Validate(input); 
            }
        }

        /// <summary>
        /// The id and version become format arguments of the localized ReportBindingValidationError
        /// message.
        /// </summary>
        private static ValidationResult GetReportBindingValidationError(string modelId, int? modelVersion)
        {
            return ValidationResult.FatalError(SR.ResourceManager, "ReportBindingValidationError",
                modelId, modelVersion);
        }

        /// <summary>
        /// Maps the report's type to the validator kind; any other ReportType value throws
        /// NotSupportedException.
        /// </summary>
        private static ResourceType GetResourceType(QuaveRen.Server.Documents.Report reportDescription)
        {
            switch (reportDescription.Type)
            {
                case ReportType.Semantic:
                    return ResourceType.SemanticReport;
                case ReportType.Stryker:
                    return ResourceType.StrykerReport;
                case ReportType.Classic:
                    return ResourceType.ActiveReport;
                case ReportType.CodeBased:
                    return ResourceType.CodeBasedSectionReport;
                default:
                    throw new NotSupportedException("Not supported report type.");
            }
        }
        #endregion

        #region Nested Classes

       
        /// <summary>
        /// A small service container keyed by Type, exposed to validators through IServiceProvider.
        /// </summary>
        public class ResourceProvider : QuaveRen.Server.Servicing.IServiceProvider
        {
            private readonly IDictionary<Type, object> _resources;

            public ResourceProvider(params object[] resources)
            {
                // Null entries are dropped, so callers can pass objects that may be absent.
                this._resources = resources.Where(x => x != null).ToDictionary(x => x.GetType(), x => x);
            }

            public T Get<T>() where T : class
            {
                object resource;
                // A missing type leaves resource null, so Get returns null rather than throwing.
                _resources.TryGetValue(typeof(T), out resource);
                return (T) resource;
            }

            internal void Add<T>(T obj) where T : class
            {
                // Throws if the type is already present, for example when a resource passed to the
                // constructor has T as its runtime type.
                _resources.Add(typeof(T), obj);
            }
        }

        /// <summary>
        /// Supplies validators with user-context data: the context's keys, connection strings with
        /// UserContext tokens filled in, and evaluated expressions.
        /// </summary>
        private class UserKeyResolver : IUserKeysResolver
        {
            private readonly IEvaluationService _evaluationService;

            private readonly Func<UserContext> _getUserContext;

            public UserKeyResolver(Func<UserContext> getUserContext)
            {
                this._getUserContext = getUserContext;
                // The evaluation service receives the same delegate, so expression evaluation and
                // token replacement draw on the same user-context source.
                _evaluationService=new EvaluationService(_getUserContext);
            }

            public IEnumerable<string> GetUserContextKeys()
            {
                var userContext = this._getUserContext();
                // With no current user context, the result is null rather than an empty sequence.
                return userContext == null ? null : userContext.Keys;
            }

            public string ConvertConnectionString(string connection)
            {
                var userContext = this._getUserContext();
                // Without a user context the connection string is returned unchanged; otherwise
                // tokens prefixed with "UserContext." are replaced with values looked up through
                // the context's GetValue.
                return userContext == null
                    ? connection
                    : TokenReplacer.ReplaceTokens(connection, "UserContext.", userContext.GetValue);
            }

            public object ConvertUserExpression(Expression expression)
            {
                // Evaluation is delegated entirely to the service created in the constructor, with
                // null as its second argument.
                return _evaluationService.Evaluate(expression, null);
            }
        }
        #endregion
    }
}
