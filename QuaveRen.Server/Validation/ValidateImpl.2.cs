/*
 * Checks uploaded document content by choosing a validator for each document kind. The static
 * entry points wrap a user-context delegate in a UserKeyResolver, build a ValidateImpl around it,
 * and call the private methods. Validate dispatches on the runtime type of the document.
 * Validators come from ValidatorFactory, which receives a ResourceProvider holding the resolver
 * plus any extra objects, such as a parsed semantic model or an assembly stream. Semantic reports
 * are tried against model versions from the newest stored one downwards, and the first version
 * without fatal errors is written back to the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Storage;
using QuaveRen.Server.Serialization;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Validation.Resources;
using QuaveRen.Server.Validation.Servicing;
using TeslaDb.Common;

namespace QuaveRen.Server.Validation
{
	public class ValidateImpl
	{
		/// <summary>
		/// Lookup is by exact type: Get&lt;T&gt; finds an object only if it was stored under T
		/// itself, not under a derived type or an implemented interface.
		/// </summary>
		public class ResourceProvider : QuaveRen.Server.Servicing.IServiceProvider
		{
			private readonly IDictionary<Type, object> _resources;
			public ResourceProvider(params object[] resources)
			{
				// Null entries are dropped, and two resources of the same runtime type make
				// ToDictionary throw.
				_resources = resources.Where(x => x != null)
					.ToDictionary(x => x.GetType(), x => x);
			}

			public T Get<T>()
				where T : class
			{
				object obj;
				// An unknown type leaves obj null, so Get returns null instead of throwing.
				_resources.TryGetValue(typeof(T), out obj);
				return (T)obj;
			}

			internal void Add<T>(T obj) where T: class
			{
				// Stores the object under the static type T rather than its runtime type, which is
				// how CreateValidator makes the resolver findable as IUserKeysResolver; adding a
				// type that is already present throws.
				_resources.Add(typeof(T), obj);
			}
		}

		/// <summary>
		/// Calls the delegate on every use, so each call sees whatever user context is current at
		/// that moment.
		/// </summary>
		private class UserKeyResolver : IUserKeysResolver
		{
			private readonly Func<UserContext> _getUserContext;
			private readonly IEvaluationService _evaluationService;

			public UserKeyResolver(Func<UserContext> getUserContext)
			{
				_getUserContext = getUserContext;
				_evaluationService = new EvaluationService(_getUserContext);
			}

			public IEnumerable<string> GetUserContextKeys()
			{
				var userContext = _getUserContext();
				// Returns null when no user context is available.
				return userContext?.Keys;
			}

			public string ConvertConnectionString(string connection)
			{
				var userContext = _getUserContext();
				// Without a user context, the connection string comes back unchanged; otherwise
				// tokens with the "UserContext." prefix are resolved through userContext.GetValue.
				return userContext != null
					?	TokenReplacer.ReplaceTokens(connection, "UserContext.", userContext.GetValue)
					:	connection;
			}

			public object ConvertUserExpression(Expression expression)
			{
				return _evaluationService.Evaluate(expression, null);
			}
		}

		private readonly IUserKeysResolver _userKeysResolver;

		/// <summary>
		/// Unlike the instance Validate, this path sends the bytes straight to the model validator
		/// without DecompressGZip.
		/// </summary>
		public static ValidationResult ValidateModel(byte[] data, Func<UserContext> userContextProvider)
		{
			var resolver = new UserKeyResolver(userContextProvider);
			var validator = new ValidateImpl(resolver);
			return validator.ValidateModel(data);
		}

		public static ValidationResult Validate(Document document, byte[] resource, IDocumentSession storageSession, Func<UserContext> userContextProvider)
		{
			var impl = new ValidateImpl(new UserKeyResolver(userContextProvider));
			return impl.Validate(document, resource, storageSession);
		}

		private ValidateImpl(IUserKeysResolver userKeysResolver)
		{
			_userKeysResolver = userKeysResolver;
		}

		/// <summary>
		/// Type checks run in a fixed order and the first match wins; a document matching none of
		/// them gets an UnsupportedDocumentType fatal error.
		/// </summary>
		private ValidationResult Validate(Document document, byte[] resource, IDocumentSession storageSession)
		{
			if (document == null)
				throw new ArgumentNullException(nameof(document));
			if (resource == null)
				throw new ArgumentNullException(nameof(resource));

			// Decompression happens before dispatch, so every branch below works on the
			// decompressed bytes.
			resource = resource.DecompressGZip();
			var report = document as Report;
			if (report != null)
				return ValidateReport(report, resource, storageSession);

			var model = document as Documents.Model;
			if (model != null)
				return ValidateModel(resource);

			var assembly = document as Documents.Resource;
			if (assembly != null)
			{
				if(!string.Equals(assembly.MimeType, "application/x-microsoft.net.object.binary", StringComparison.Ordinal))
					return new ValidationResult();// we can validate only assemblies, nothing should be validated for other resources

				return ValidateAssembly(resource);
			}

			var theme = document as Theme;
			if (theme != null)
				return Validate(ResourceType.Theme, resource);

			var reportStyle = document as ReportStyle;
			if (reportStyle != null)
				return Validate(ResourceType.Style, resource);

			var policyTemplate = document as ScheduleTemplate;
			if (policyTemplate != null)
			{
				try
				{
					// A schedule template counts as valid if it deserializes to a non-null object;
					// a null result and a thrown exception map to two different fatal errors.
					var deserialized = SharedPolicyTemplateDataSerializer.Deserialize(new MemoryStream(resource));
					return deserialized == null ? ValidationResult.FatalError(SR.ResourceManager, nameof(SR.InvalidSharedPolicyTemplate)) : ValidationResult.Success;
				}
				catch (Exception ex)
				{
					return ValidationResult.FatalError(SR.ResourceManager, nameof(SR.UnknownSharedPolicyTemplateContent), ex.Message);
				}
			}

			var styleSheet = document as StyleSheet;
			if (styleSheet != null)
				return Validate(ResourceType.StyleSheet, resource);

			return ValidationResult.FatalError(SR.ResourceManager, nameof(SR.UnsupportedDocumentType));
		}

		private ValidationResult ValidateReport(Documents.Report report, byte[] resource, IDocumentSession session)
		{
			IResourceValidator resourceValidator;
			ValidationResult validationResult;
			var resourceType = GetResourceType(report);
			switch (resourceType)
			{
				case ResourceType.SemanticReport:
					{
						IDocumentEnvelope<Documents.Model> modelInfo;
						try
						{
							// A null result and an exception from FindModel both end in the same
							// binding error.
							modelInfo = session.FindModel(report.ModelId);
							if (modelInfo == null)
								throw new Exception();
						}
						catch (Exception)
						{
							return GetReportBindingValidationError(report.ModelId, report.ModelVersion);
						}

						var version = modelInfo.Version;
						// Walks versions downwards until one passes. For example, with stored
						// version 5 and report.ModelVersion 3, it tries 5, 4 and 3; if 4 passes,
						// ModelVersion becomes 4; if none pass, the result for 3 is returned.
						// Being a do-while, it tries at least once even when the stored version is
						// below report.ModelVersion.
						do
						{
							// The key is used only in the error message when content for this
							// version is missing.
							string modelKey = StorageUtility.CreateKey(report.ModelId, version.ToString(CultureInfo.InvariantCulture));
							var modelEnvelope = session.GetCollection<Documents.Model>().Get(modelInfo.Id, version);
							using (var modelStream = session.GetContent(modelEnvelope))
							{
								if (modelStream == null)
								{
									// A version without content stops the search here; lower
									// versions are not tried.
									return GetReportBindingValidationError(modelKey, version);
								}

								//NOTE: update semantic model version in report : user saves model version model#1, generate   report, user saves model of version model#2;
								//in case when the difference is not significant validation operation can be passed correct.
								//Most probable that this version of the report will be broken under newer version of model.
								var semanticModel = new SemanticModelDefinition(modelStream);
								// The validator receives the parsed model along with the user-key
								// resolver.
								resourceValidator = CreateValidator(resourceType, semanticModel.Model);
							}
							// Each attempt reads the report through a fresh stream over the same
							// bytes.
							validationResult = resourceValidator.Validate(new MemoryStream(resource));
							if (!validationResult.HasFatalErrors)
							{
								// we found a model version with which the document has no fatal errors.
								report.ModelVersion = version;
								break;
							}
							version--;
						} while (version >= report.ModelVersion);

						return validationResult;
					}

				case ResourceType.StrykerReport:
				case ResourceType.ActiveReport:
					// For these types the model is only checked for existence, and only when
					// ModelId is set.
					if (!string.IsNullOrEmpty(report.ModelId))
					{
						try
						{
							var modelInfo = session.FindModel(report.ModelId);
							if (modelInfo == null)
								throw new Exception();
						}
						catch (Exception)
						{
							return GetReportBindingValidationError(report.ModelId, report.ModelVersion);
						}
					}

					// The session itself is handed to the factory, not a ResourceProvider carrying
					// the user-key resolver.
					resourceValidator = ValidatorFactory.CreateValidator(resourceType, session);
					break;
				case ResourceType.CodeBasedSectionReport:
					{
						string assemblyResourceId = report.AssemblyResourceId;
						if (string.IsNullOrEmpty(assemblyResourceId))
							return ValidationResult.FatalError(SR.ResourceManager, nameof(SR.NoAssemblyResourceId));

						IDocumentEnvelope<Documents.Resource> assembly;
						try
						{
							assembly = session.Get<Documents.Resource>(assemblyResourceId);
						}
						catch (Exception)
						{
							// Both a failed lookup and missing content yield AssemblyNotFound.
							return ValidationResult.FatalError(SR.AssemblyNotFound);
						}

						var stream = session.GetContent(assembly);
						if (stream == null)
							return ValidationResult.FatalError(SR.AssemblyNotFound);

						// The assembly stream stays open until the report has been validated
						// against it.
						using (stream)
						{
							resourceValidator = CreateValidator(resourceType, stream);
							using (var reportStream = new MemoryStream(resource))
								return resourceValidator.Validate(reportStream);
						}
					}
				default:
					throw new NotSupportedException("Not supported resource type.");
			}

			// Shared by the two branches that break out of the switch; the semantic and code-based
			// branches have already returned.
			using (var stream = new MemoryStream(resource))
				validationResult = resourceValidator.Validate(stream);
			return validationResult;
		}

		private ValidationResult ValidateModel(byte[] resource)
		{
			return Validate(ResourceType.SemanticModel, resource);
		}

		private ValidationResult ValidateAssembly(byte[] resource)
		{
			return Validate(ResourceType.Assembly, resource);
		}

		/// <summary>
		/// The extra resources are keyed by their runtime types and the resolver by
		/// IUserKeysResolver, so validators fetch both through Get&lt;T&gt;.
		/// </summary>
		private IResourceValidator CreateValidator(ResourceType resourceType, params object[] resources)
		{
			var site = new ResourceProvider(resources);
			site.Add(_userKeysResolver);
			return ValidatorFactory.CreateValidator(resourceType, site);
		}

		/// <summary>
		/// Used for models, assemblies, themes, styles and stylesheets, none of which receive extra
		/// resources.
		/// </summary>
		private ValidationResult Validate(ResourceType resourceType, byte[] resource)
		{
			var resourceValidator = CreateValidator(resourceType);
			using (var stream = new MemoryStream(resource))
			{
				var result = resourceValidator.Validate(stream);
				return result;
			}
		}

		/// <summary>
		/// In the semantic branch, modelId may be the storage key built for a specific version
		/// rather than the bare model ID.
		/// </summary>
		private static ValidationResult GetReportBindingValidationError(string modelId, int modelVersion)
		{
			return ValidationResult.FatalError(SR.ResourceManager, nameof(SR.ReportBindingValidationError), modelId, modelVersion);
		}

		/// <summary>
		/// Maps the four report types one to one; any other report type throws
		/// NotSupportedException.
		/// </summary>
		private static ResourceType GetResourceType(Documents.Report reportDescription)
		{
			switch (reportDescription.Type)
			{				
				case ReportType.SemanticReport:
					return ResourceType.SemanticReport;
				case ReportType.StrykerReport:
					return ResourceType.StrykerReport;
				case ReportType.ActiveReport:
					return ResourceType.ActiveReport;
				case ReportType.CodeBasedSectionReport:
					return ResourceType.CodeBasedSectionReport;
				default:
					throw new NotSupportedException("Not supported report type.");
			}
		}
	}
}
