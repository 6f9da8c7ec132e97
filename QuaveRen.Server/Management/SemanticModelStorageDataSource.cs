/*
 * Wraps the storage service channel for semantic models, their per-user drafts and their numbered
 * versions: reading descriptions, validating and uploading model bytes, deleting, renaming,
 * reverting and loading models. Each operation opens its own channel from ServiceFactory and
 * disposes it before returning. Uploads pass through Validate, which builds a validator with a
 * nested key resolver bound to the current user context, and through DescribeImpl, which fills the
 * description from the bytes. Drafts are stored under a key combining model id and user, and
 * ResolveStorageType picks the storage type from the runtime description class. Loading also
 * repoints SQLITE connections at a local copy of an embedded resource.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;

using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.Server.ExtensibilityDataSources;
using QuaveRen.Server.Management.Configuration.Azure;
using QuaveRen.Server.Management.Configuration.Caching;
using QuaveRen.Server.Management.Controls.ModelEditorImpl;
using QuaveRen.Server.Management.Servicing;
using QuaveRen.Server.Remoting.Storage;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage;
using SR = QuaveRen.Server.Management.Resources.SR;
using QuaveRen.Server.Management.Configuration.DataProtection;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Validation;
using QuaveRen.Server.Validation.Describe;
using QuaveRen.Server.Validation.Servicing;

using QuaveRen.Server.Configuration;
using QuaveRen.Server.Servicing;

namespace QuaveRen.Server.Management
{
	internal static class SemanticModelStorageDataSource
	{
		/// <summary>
		/// The returned description is cast straight to SemanticModelDescription, with no null
		/// check unlike SelectDraft.
		/// </summary>
		public static SemanticModelDescription Select(string modelId)
		{
			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				var itemDescription = cl.GetDescription(new ItemIdentifier { Id = modelId, Type = StorageType.SemanticModel });
				return (SemanticModelDescription)itemDescription.Description;
			}
		}

		public static IEnumerable<SemanticModelDescription> Select()
		{
			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				var descriptionList = cl.GetList(new Remoting.Storage.Query { Type = StorageType.SemanticModel });
				// Cast is deferred, so the casting happens when the caller enumerates, after the
				// channel has been disposed.
				return descriptionList.Items.Cast<SemanticModelDescription>();
			}
		}

		public static IEnumerable<SemanticModelDescription> SelectByName(string modelName)
		{
			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				// Asks storage only for models whose Name property equals modelName; the result
				// may hold zero or more matches.
				var descriptionList = cl.GetList(
					new Remoting.Storage.Query
					{
						Details = new QueryDetails
						{
							Filter = new Filter[]
							{
								new StringPropertyFilter
								{
									Function = StringFilterFunction.Equals,
									PropertyName = "Name",
									Value = modelName
								},
							}
						},
						Type = StorageType.SemanticModel
					});

				return descriptionList.Items.Cast<SemanticModelDescription>();
			}
		}

		public static SemanticModelDraftDescription SelectDraft(string id, string user)
		{
			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				// Draft keys join model id and user with '?', e.g. id "abc" and user "bob" give
				// "abc?bob".
				var storageId = string.Format("{0}?{1}", id, user);
				var description = cl.GetDescription(new ItemIdentifier(storageId, StorageType.SemanticModelDraft));
				// A missing draft yields null rather than an exception.
				return description == null
					? null
					: (SemanticModelDraftDescription)description.Description;
			}
		}

		/// <summary>
		/// Reports problems through the returned ValidationResult instead of throwing: describe and
		/// upload exceptions become fatal results carrying the exception message.
		/// </summary>
		public static ValidationResult InsertModel(SemanticModelDescription description, byte[] data, string comment, AuditRequestSource requestSource, AuditActionType actionType)
		{
			try
			{
				// Describing the bytes fills the caller's description before validation, and any
				// exception here is reported as a fatal error.
				var info = DescribeImpl.DescribeDataModel(data);
				info.FillDescription(description);
			}
			catch (Exception ex)
			{
				var result = new ValidationResult { HasFatalErrors = true };
				result.Errors.Add(ex.Message);
				return result;
			}

			var validationResult = Validate(data);

			// Only fatal errors block the upload; non-fatal errors are uploaded anyway and
			// returned to the caller.
			if (validationResult.HasFatalErrors)
			{
				return validationResult;
			}
			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				try
				{
					using (var ms = new MemoryStream(data))
					{
						// A fresh description carrying only id, name, comment, creation time and
						// creator is uploaded, so other fields set by FillDescription are not
						// sent; the audit uses the description the upload returns.
						var result = (SemanticModelDescription)StorageHelper.UploadItem(
							cl,
							StorageType.SemanticModel,
							new SemanticModelDescription()
							{
								Id = description.Id,
								Name = description.Name,
								CurrentComment = comment,
								CreationDate = DateTime.Now,
								CreatedBy = description.CreatedBy,
							},
							ms);

						AuditHelper.Audit(result.Id, result, StorageType.SemanticModel, requestSource, actionType);

					}
				}
				catch (Exception ex)
				{
					var result = new ValidationResult { HasFatalErrors = true };
					result.Errors.Add(ex.Message);
					return result;
				}
			}

			// Runs only after a successful upload and after the channel is disposed; its result is
			// discarded here, unlike in Revert.
			DeploymentHelper.ValidateReports(description.Id);

			return validationResult;
		}

		/// <summary>
		/// Discards the validation result but still throws ValidationResultException for invalid
		/// data unless forced is true.
		/// </summary>
		public static string Insert<T>(T description, byte[] data, bool forced) where T : Description
		{
			ValidationResult validationResult;
			return Insert(description, data, forced, out validationResult);
		}

		internal static string Insert<T>(T description, byte[] data, bool forced, out ValidationResult result) where T : Description
		{
			var storageType = ResolveStorageType(description);

			// Any error, fatal or not, rejects the item unless forced; when forced, the item is
			// uploaded despite the errors.
			result = Validate(data);
			if (result.Errors.Count != 0 || result.HasFatalErrors)
			{
				if (!forced)
				{
					throw new ValidationResultException(
						"The specified item is not valid.", result);
				}
			}

			// Unlike InsertModel, exceptions from describing the data propagate to the caller.
			var info = DescribeImpl.DescribeDataModel(data);
			info.FillDescription(description);

			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				// Returns the storage id of the uploaded item; SaveDraft expects it to be a
				// model-id and user key it can split.
				return StorageHelper.UploadItem(
					cl,
					storageType,
					description,
					new MemoryStream(data)).Id;
			}
		}

		/// <summary>
		/// Drafts are always deletable; a model only when its ReportCount is zero.
		/// </summary>
		public static bool IsDeletable(Description description)
		{
			return description is SemanticModelDraftDescription || ((SemanticModelDescription)description).ReportCount == 0;
		}

		public static void Delete(Description description)
		{
			// A non-deletable item is skipped silently, with no exception or result.
			if (!IsDeletable(description))
			{
				return;
			}

			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				cl.DeleteItem(new ItemIdentifier(description.Id, ResolveStorageType(description)));
			}
		}

		public static SemanticModel Load(Description description)
		{
			SemanticModel model;

			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				var storageType = ResolveStorageType(description);
				var id = description.Id;
				// Drafts are addressed by model id plus user, so the plain id alone would not find
				// them.
				if (storageType == StorageType.SemanticModelDraft)
				{
					id = StorageUtility.CreateKey(id, ((SemanticModelDraftDescription)description).User);
				}

				Diagnostics.DiagContext.Global.TraceVerbose("Invoking StorageHelper.DownloadItem('{0}')", id);
				var ms = StorageHelper.DownloadItem(cl, id, storageType);
				if (ms == null)
				{
					throw new InvalidOperationException("The semantic model not found in the storage.");
				}

				Diagnostics.DiagContext.Global.TraceVerbose("Loading model definition ('{0}')", id);

				// The downloaded stream is owned here and disposed once the definition has been
				// read from it.
				using (ms)
				{
					var definition = new SemanticModelDefinition();
					definition.Load(ms);
					model = definition.Model;
				}
			}

			Diagnostics.DiagContext.Global.TraceVerbose("Completed loading model ('{0}'), now updating connections", description.Id);
			// Connection updating happens after this channel is closed, since UpdateConnections
			// opens its own channel.
			var result = UpdateConnections(model);
			Diagnostics.DiagContext.Global.TraceVerbose("Completed updating connections ('{0}')", description.Id);
			return result;
		}
		
		/// <summary>
		/// Unlike Load, a missing item gives null instead of throwing; the caller owns the returned
		/// stream and must dispose it.
		/// </summary>
		public static Stream Download(Description description)
		{
			Stream stream;

			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				var storageType = ResolveStorageType(description);

				var id = description.Id;
				if (storageType == StorageType.SemanticModelDraft)
				{
					id = StorageUtility.CreateKey(id, ((SemanticModelDraftDescription)description).User);
				}

				stream = StorageHelper.DownloadItem(cl, id, storageType);
			}

			return stream;
		}

		/// <summary>
		/// Serialises the model and stores it as a draft, forcing the insert so validation errors
		/// never block saving; description.Id is set to the combined key only for the upload.
		/// </summary>
		public static void SaveDraft(SemanticModelDraftDescription description, SemanticModel model)
		{
			byte[] data;

			using (var ms = new MemoryStream())
			{
				var definition = new SemanticModelDefinition(model);
				definition.Save(ms);
				data = ms.ToArray();
			}

			description.Id = StorageUtility.CreateKey(description.Id, description.User);
			var key = Insert(description, data, true);

			string id, user;
			// Splits the stored key back so description.Id ends as the plain model id, e.g. a key
			// from a GUID id and user "bob" yields that GUID; a malformed key throws
			// FormatException.
			ParseId(key, out id, out user);
			description.Id = id;
		}

		/// <summary>
		/// A fresh validator is built on each call, with a key resolver bound to the current user
		/// context.
		/// </summary>
		public static ValidationResult Validate(byte[] data)
		{
			var keysProvider = new UserKeyResolver(ServiceFactory.Get<IUserContextProvider>());
			var validator = ValidatorFactory.CreateValidator(ResourceType.SemanticModel, keysProvider);
			using (var stream = new MemoryStream(data))
			{
				return validator.Validate(stream);
			}
		}

		public static void Rename(SemanticModelDescription model, string name, string comment)
		{
			// The whole description is replaced: creator and creation date become the current user
			// and time, while the current version is kept.
			var currentUser = SecurityContext.CurrentIdentity.Name;
			var currentTime = DateTime.Now;

			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				cl.SetDescription(
					new ItemDescription(
						StorageType.SemanticModel,
						new SemanticModelDescription
						{
							Id = model.Id,
							Name = name,
							CreationDate = currentTime,
							CreatedBy = currentUser,
							CurrentVersion = model.CurrentVersion,
							CurrentComment = comment
						}));

				// Report checks run inside the channel's using block here, and their result is
				// ignored.
				DeploymentHelper.ValidateReports(model.Id);
			}
		}

		public static SemanticModelDescription Revert(SemanticModelDescription model, int version, string comment, out DeploymentResult result)
		{
			var currentUser = SecurityContext.CurrentIdentity.Name;
			var currentTime = DateTime.Now;

			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				// Version keys are model id, '?' and the version number, e.g. id "abc" and version
				// 3 give "abc?3".
				var key = model.Id + "?" + version;
				var description = cl.GetDescription(new ItemIdentifier(key, StorageType.SemanticModelVersion));
				if (description == null || description.Description == null)
				{
					throw new InvalidOperationException("The model version does not exist.");
				}

				// Points the model at the chosen version, taking the name stored with that version
				// rather than the current name.
				cl.SetDescription(
					new ItemDescription(
						StorageType.SemanticModel,
						new SemanticModelDescription
						{
							Id = model.Id,
							Name = description.Description.Name,
							CurrentVersion = version,
							CurrentComment = comment,
							CreationDate = currentTime,
							CreatedBy = currentUser,
						}));

				result = DeploymentHelper.ValidateReports(model.Id);

				// Re-reads the model so the caller gets the description as stored after the
				// change.
				return (SemanticModelDescription)cl.GetDescription(
					new ItemIdentifier(model.Id, StorageType.SemanticModel)).Description;
			}
		}

		/// <summary>
		/// Models without an EmbeddedResourceId custom property come back unchanged; otherwise the
		/// resource is downloaded, cached in App_Data as a .db file named by its MD5 hex, and
		/// matching data sources are pointed at it.
		/// </summary>
		private static SemanticModel UpdateConnections(SemanticModel model)
		{
			var cp = model.CustomProperties.Find("EmbeddedResourceId");
			if (cp == null)
			{
				return model;
			}
			if (cp.Value == null)
			{
				throw new InvalidOperationException("The model has no a proper resource id.");
			}

			var id = Convert.ToString(cp.Value);

			MemoryStream resource;

			using (var cl = ServiceFactory.Get<IStorageServiceChannel>())
			{
				resource = StorageHelper.DownloadItem(cl, id, StorageType.EmbeddedResource);
			}

			if (resource == null)
			{
				throw new InvalidOperationException("The resource not found in the storage.");
			}

			// Naming the file by content hash lets identical resources share one cached file.
			var md5Hash = GetMd5Hash(resource);
			var path = System.IO.Path.Combine(
				System.Web.HttpRuntime.AppDomainAppPath,
				System.IO.Path.Combine("App_Data", System.IO.Path.ChangeExtension(md5Hash, "db")));

			var create = true;
			// An existing file is reused only if its own MD5 still matches its name; a missing or
			// differing file is written anew.
			if (System.IO.File.Exists(path))
			{
				using (var stream = System.IO.File.OpenRead(path))
				{
					create = String.CompareOrdinal(md5Hash, GetMd5Hash(stream)) != 0;
				}
			}

			if (create)
			{
				System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));

				using (var stream = System.IO.File.OpenWrite(path))
				{
					// Hashing may have moved the stream position, so it is rewound before copying.
					resource.Seek(0, SeekOrigin.Begin);
					resource.WriteTo(stream);
				}
			}

			foreach (var ds in model.DataSourceView.DataSources)
			{
				// Only providers equal to SQLITE, in any letter case, get the new connection
				// string; others keep theirs.
				if (String.Equals(ds.Provider, "SQLITE", StringComparison.OrdinalIgnoreCase))
				{
					ds.ConnectionString = string.Format("Provider={0}; Data Source={1};", "SQLITE", path);
				}
			}

			return model;
		}

		/// <summary>
		/// Builds lowercase hex with two characters per byte, e.g. bytes 0x0A 0xFF give "0aff", so
		/// a 16-byte MD5 gives 32 characters.
		/// </summary>
		private static string GetMd5Hash(Stream data)
		{
			var hash = HashCalculator.ComputeMD5(data);

			var sb = new System.Text.StringBuilder();
			for (var i = 0; i < hash.Length; i++)
			{
				sb.Append(hash[i].ToString("x2"));
			}

			return sb.ToString();
		}

		/// <summary>
		/// Accepts only a key of exactly two parts whose first parses as a GUID and whose second is
		/// non-empty; other shapes throw FormatException, and a null or empty key throws
		/// ArgumentNullException.
		/// </summary>
		private static void ParseId(string id, out string modelId, out string user)
		{
			if (string.IsNullOrEmpty(id))
			{
				throw new ArgumentNullException("id");
			}

			var parts = StorageUtility.ParseKey(id);
			if (parts.Length != 2)
			{
				throw new FormatException(SR.InvalidModelIdErrorMessage);
			}

			try
			{
				// The Guid is built only to test the format; its value is discarded.
				new Guid(parts[0]);
			}
			catch (FormatException)
			{
				throw new FormatException(SR.InvalidModelIdErrorMessage);
			}

			if (parts[1].Length == 0)
			{
				throw new FormatException("Name should not be an empty string.");
			}

			modelId = parts[0];
			user = parts[1];
		}

		/// <summary>
		/// Drafts are tested first; anything neither a draft nor a model is treated as a model
		/// version.
		/// </summary>
		private static StorageType ResolveStorageType(Description description)
		{
			return description is SemanticModelDraftDescription
				 ? StorageType.SemanticModelDraft
				 : description is SemanticModelDescription
					  ? StorageType.SemanticModel
					  : StorageType.SemanticModelVersion;
		}

		/// <summary>
		/// Gives the validator the user context keys and connection-string token replacement, and
		/// acts as the service provider for its own EvaluationService.
		/// </summary>
		private class UserKeyResolver : IUserKeysResolver, QuaveRen.Server.Servicing.IServiceProvider
		{
			private readonly IUserContextProvider _userContextProvider;
			private readonly IEvaluationService _evaluationService;

			public UserKeyResolver(IUserContextProvider userContextProvider)
			{
				if (userContextProvider == null) throw new ArgumentNullException("userContextProvider");

				_userContextProvider = userContextProvider;
				// Passing this lets the evaluation service ask for IUserKeysResolver or
				// IUserContextProvider back through Get<T>.
				_evaluationService = new EvaluationService(this);
			}

			public IEnumerable<string> GetUserContextKeys()
			{
				// Without a user context this returns null, not an empty sequence.
				var userContext = _userContextProvider.GetUserContext();
				return userContext == null 
					? null 
					: userContext.Keys;
			}

			public string ConvertConnectionString(string connection)
			{
				var userContext = _userContextProvider.GetUserContext();
				// Tokens with the "UserContext." prefix are replaced from the current context;
				// without a context the string is returned unchanged.
				return userContext == null 
					? connection 
					: TokenReplacer.ReplaceTokens(connection, "UserContext.", userContext.GetValue);
			}

			public object ConvertUserExpression(Expression expression)
			{
				return _evaluationService.Evaluate(expression, null);
			}

			/// <summary>
			/// Only the two listed interfaces are served; any other type yields null.
			/// </summary>
			public T Get<T>() where T : class
			{
				if (typeof(T) == typeof(IUserKeysResolver))
					return this as T;
				if (typeof(T) == typeof(IUserContextProvider))
					return _userContextProvider as T;
				return default(T);
			}
		}
	}
}
