/*
 * Builds and configures the document engine behind server storage, and seeds it from an export
 * file when one is given. BuildEngine registers the document types, triggers and import/export
 * handlers, creates each collection, and then either stamps a new database with SchemaVersion or
 * runs the updater chain on an existing one. Create and Import both go through BuildEngine and
 * then feed a file to session.Import. During import, the BeforeImport handlers rewrite old ids to
 * the ids the mapper assigns, including links inside report, dataset and model payloads. The
 * triggers enforce the licence check, name rules and document-tag cleanup on inserts, updates and
 * deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Security;
using QuaveRen.Server.Serialization;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage.Resources;
using QuaveRen.Server.Storage.Updater;
using QuaveRen.Server.Storage.Triggers;
using QuaveRen.Server.Validation;
using QuaveRen.Server.Validation.Describe;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;
using TeslaDb.Documents;
using TeslaDb.Linq;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;

namespace QuaveRen.Server.Storage
{
	public static partial class ArsDocumentStore
	{
		/// <summary>
		/// Collection name for Resource documents, which UpdateModelConnection passes to the mapper
		/// when it rewrites embedded resource ids.
		/// </summary>
		static readonly string ResourcesCollectionName = Conventions.GetCollectionName<Resource>();
		/// <summary>
		/// Matches a name that starts with a dot, or that contains any of &lt; &gt; \ ? : * | / or
		/// a double quote anywhere.
		/// </summary>
		static readonly Regex NameRegex = new Regex("^(\\.)|[\\<\\>\\\\\\?\\:\\*\\|\\/\\\"]");
		/// <summary>
		/// Written into a database that has no version yet; databases that already have a version
		/// go to the updater chain instead.
		/// </summary>
		internal const int SchemaVersion = 17;

		public static IDocumentEngine Create(
			IServiceProvider serviceProvider,
			bool overwriteExisting,
			FileInfo databaseFile)
		{
			// Passing a null import file means the import step is skipped and only the engine and
			// permissions are set up.
			return Create(serviceProvider, overwriteExisting, databaseFile, null, 0);
		}

		public static IDocumentEngine Create(IServiceProvider serviceProvider, bool overwriteExisting, FileInfo databaseFile, FileInfo importFile, int temporaryExpirationPeriod = 0)
		{
			// The engine is built, and its schema created or upgraded, before any import so that
			// imported documents land in existing collections.
			var engine = BuildEngine(serviceProvider, overwriteExisting, databaseFile, temporaryExpirationPeriod);
			if (importFile != null && importFile.Exists)
			{
				try
				{
					using (var stream = new FileStream(importFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						using (var session = engine.OpenSession<IRootSession>(Users.LocalAdmin))
						{
							bool zip = string.Equals(Path.GetExtension(importFile.FullName), ".zip", StringComparison.OrdinalIgnoreCase);
							// Overwrite sharing lets imported documents replace documents that
							// already exist in the database.
							session.Import(stream, new ImportOptions { Zip = zip, SharingBehavior = SharingBehavior.Overwrite });
							session.ApplyChanges();
						}
					}
				}
				catch (Exception ex)
				{
					// An import failure is only logged, so Create still returns a working engine,
					// just without the seeded data.
					DiagContext.Storage.TraceError("Failed to import initial storage data from file {0} with error {1}", importFile.FullName, ex);
				}
			}

			using (var session = engine.OpenSession(Users.LocalAdmin))
			{
				// The permissions are ensured on every call, not only for new databases.
				session.EnsurePermissions("Everyone",
										  new Permission(ArsCollections.Tags, Operations.Create),
										  new Permission(ArsCollections.DocumentTags, Operations.Create),
										  new Permission(ArsCollections.StyleSheets, Operations.Create),
										  new Permission(ArsCollections.Images, Operations.Create),
										  new Permission(ArsCollections.Themes, Operations.Read),
										  new Permission(ArsCollections.ResourceSettings, Operations.Read),
										  new Permission(ArsCollections.Styles, Operations.Read));
				session.EnsurePermissions("Anonymous",
										  new Permission(ArsCollections.Tags, Operations.Read),
										  new Permission(ArsCollections.Themes, Operations.Read),
										  new Permission(ArsCollections.ResourceSettings, Operations.Read),
										  new Permission(ArsCollections.Styles, Operations.Read));

				// The agent role is looked up or created first because its name is needed for the
				// DataSources read grant below.
				string agentUserRole = AgentAuthorization.EnsureAgentRole(session);

				session.EnsurePermissions(agentUserRole,
										  new Permission(ArsCollections.DataSources, Operations.Read));

				session.ApplyChanges();

				return engine;
			}
		}

		private static IDocumentEngine BuildEngine(IServiceProvider serviceProvider, bool overwriteExisting, FileInfo databaseFile,
			int temporaryExpirationPeriod = 0)
		{
			// CreateNew comes from overwriteExisting; Import always passes true, so it starts from
			// a fresh database file.
			var engine = new EngineBuilder
			{
				DbFile = databaseFile,
				CreateNew = overwriteExisting,
				TemporaryExpirationPeriod = temporaryExpirationPeriod
			}
				.WithTriggers(triggers => UseTriggers(triggers, serviceProvider))
				.WithImportHandlers(UseImport)
				.WithExportHandler(UseExport)
				.AddDocumentType<User>()
				.AddDocumentType<Report>()
				.AddDocumentType<Model>()
				.AddDocumentType<ModelDraft>()
				.AddDocumentType<Theme>()
				.AddDocumentType<ReportStyle>()
				.AddDocumentType<Resource>()
				.AddDocumentType<ScheduleTemplate>()
				.AddDocumentType<Tag>()
				.AddDocumentType<ReportSchedule>()
				.AddDocumentType<DataSource>()
				.AddDocumentType<DataSet>()
				.AddDocumentType<RoleRootTag>()
				.AddDocumentType<ResourceSetting>()
				.AddDocumentType<DocumentTag>()
				.AddDocumentType<StyleSheet>()
				.AddDocumentType<Image>()
				.AddDocumentType<UiSetting>()
				.AddDocumentType<Printer>()
				.Build();

			//create collections
			using (var localDbSession = engine.OpenSession<IRootSession>(Users.LocalAdmin))
			{
				// The collections come from the engine, so each type registered above gets its own
				// collection.
				var collectionNames = engine.GetCollections();
				foreach (var collectionName in collectionNames)
				{
					localDbSession.CreateCollection(collectionName);
				}
				localDbSession.ApplyChanges();

				var dbVersion = localDbSession.DbVersion();
				if (!dbVersion.HasValue) //it is a new database
				{
					localDbSession.SetDbVersion(SchemaVersion);
					localDbSession.ApplyChanges();
				}
				else
				{
					// An existing database keeps its version number and is brought up to date by
					// the updater chain.
					ArsDocumentUpdatersChain.Create().Update(localDbSession);
				}
			}

			return engine;
		}

		/// <summary>
		/// Import the database from a file.
		/// </summary>
		/// <param name="databaseFile">The local database file <see cref="FileInfo"/></param>
		/// <param name="importFile">The import file <see cref="FileInfo"/></param>
		/// <returns>The <see cref="IImportMapper"/>.</returns>
		public static IImportMapper Import(FileInfo databaseFile, FileInfo importFile)
		{
			if (databaseFile == null)
			{
				throw new ArgumentNullException("databaseFile");
			}
			if (importFile == null)
			{
				throw new ArgumentNullException("importFile");
			}
			if (!importFile.Exists)
			{
				throw new ArgumentException("Import file does not exists");
			}

			// A null service provider is passed here, so the triggers built for this engine get no
			// provider.
			var engine = BuildEngine(null, true, databaseFile);

			using (var openImportFile = new FileStream(importFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				using (var session = engine.OpenSession<IRootSession>(Users.LocalAdmin))
				{
					var zip = String.Equals(Path.GetExtension(importFile.FullName), ".zip",
						StringComparison.OrdinalIgnoreCase);
					// Unlike Create, no SharingBehavior is set, so the engine's default decides
					// how conflicts are handled. The returned mapper lets callers translate old
					// ids to new ones.
					var mapper = session.Import(openImportFile, new ImportOptions { Zip = zip });
					session.ApplyChanges();
					return mapper;
				}
			}
		}

		internal static void UseImport(DocumentEngineImportHandlers importHandlers)
		{
			// Each of these handlers converts the imported JSON to its typed document and back.
			// Later handlers for the same types are registered after this group.
			importHandlers.BeforeImport<Model>(e => { e.Document = JObject.FromObject(e.Document.ToObject<Model>()); });
			importHandlers.BeforeImport<ModelDraft>(e => { e.Document = JObject.FromObject(e.Document.ToObject<ModelDraft>()); });
			importHandlers.BeforeImport<Theme>(e => { e.Document = JObject.FromObject(e.Document.ToObject<Theme>()); });
			importHandlers.BeforeImport<ReportStyle>(e => { e.Document = JObject.FromObject(e.Document.ToObject<ReportStyle>()); });
			importHandlers.BeforeImport<Resource>(e => { e.Document = JObject.FromObject(e.Document.ToObject<Resource>()); });
			importHandlers.BeforeImport<ScheduleTemplate>(e => { e.Document = JObject.FromObject(e.Document.ToObject<ScheduleTemplate>()); });
			importHandlers.BeforeImport<DataSource>(e => { e.Document = JObject.FromObject(e.Document.ToObject<DataSource>()); });
			importHandlers.BeforeImport<DataSet>(e => { e.Document = JObject.FromObject(e.Document.ToObject<DataSet>()); });
			importHandlers.BeforeImport<Report>(e => { e.Document = JObject.FromObject(e.Document.ToObject<Report>()); });

			importHandlers.BeforeImport<ReportStyle>(e =>
			{
				if (e.Data != null)
				{
					// Style target types are recomputed from the style payload instead of taken
					// from the imported JSON.
					e.Document["TargetTypes"] = new JArray(ReportUtility.GetReportStyleTargets(e.Data));
				}
			});
			importHandlers.BeforeImport<Report>(e =>
			{
				UpdateImportedIds<DataSource>(e, "DataSourceIds");
				UpdateImportedIds<DataSet>(e, "DataSetIds");
				UpdateImportedIds<Report>(e, "SubreportIds");
				UpdateImportedId<Resource>(e, "AssemblyResourceId");
				UpdateImportedId<Theme>(e, "ThemeId");
				// The flag is true only if an already stored report lists this id in its
				// SubreportIds. Referencing reports that are imported later do not change it here.
				e.Document["IsSubreport"] =
					e.Session.Reports().Where(r => r.SubreportIds != null && r.SubreportIds.Contains(e.Id)).Any();
				// Server links embedded in the report body are remapped before the report is
				// described, so the description sees the final links.
				e.Data = UpdateReportLinks(e.Document, e.Data, e.Mapper);
				if (e.Data != null)
				{
					// The descriptive fields on the document are rebuilt from the payload by
					// DescribeReport, overwriting whatever the import file held.
					var reportDesc = DescribeImpl.DescribeReport(e.Data, e.Session);
					e.Document["Type"] = reportDesc.Type.ToString();
					e.Document["IsMaster"] = reportDesc.IsMaster;
					e.Document["IsCpl"] = reportDesc.IsCpl;
					e.Document["IsParametrized"] = reportDesc.IsParametrized;
					e.Document["Orientation"] = reportDesc.Orientation.ToString();
					e.Document["HasEmbeddedDataSource"] = reportDesc.HasEmbeddedDataSource;
				}
			});
			importHandlers.BeforeImport<Tag>(e => { UpdateImportedIds<Tag>(e, "ChildTags"); });
			importHandlers.BeforeImport<Model>(e => { e.Data = UpdateModelConnection(e.Data, e.Mapper); });
			importHandlers.BeforeImport<ModelDraft>(e => { e.Data = UpdateModelConnection(e.Data, e.Mapper); });
			importHandlers.BeforeImport<Theme>(e =>
			{
				if (e.Data == null)
				{
					return;
				}
				// The theme document is regenerated from its payload; only Name and Description
				// are taken over from the imported document.
				var theme = DescribeImpl.DescribeTheme(e.Data);
				var document = e.Document.ToObject<Theme>();
				theme.Name = document.Name;
				theme.Description = document.Description;
				e.Document = JObject.FromObject(theme);
			});
			importHandlers.BeforeImport<ScheduleTemplate>(e => { e.Data = UpdateSharedPolicyTemplate(e.Data); });
			importHandlers.BeforeImport<ReportSchedule>(e =>
			{
				UpdateImportedId<Report>(e, "ReportId");
				UpdateImportedId<ScheduleTemplate>(e, "TemplateId");
			});
			importHandlers.BeforeImport<User>(e =>
			{
				var name = e.Document.Value<string>("Name");
				var currentUser = e.Session.GetCurrentUser();
				// An existing user with the same name is removed first, compared without case, so
				// the imported one replaces it. The session's current user is never removed this
				// way.
				if (!String.IsNullOrEmpty(name) && !String.Equals(currentUser.Name, name, StringComparison.OrdinalIgnoreCase))
				{
					e.Session.GetCollection<User>().Remove(user => String.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase));
				}
			});
			importHandlers.BeforeImport<DataSource>(e =>
			{
				if (e.Data != null)
				{
					// Same rebuild as for themes: the payload defines the data source, and only
					// Name and Description come from the imported document.
					var dataSource = DescribeImpl.DescribeDataSource(e.Data);
					var document = e.Document.ToObject<DataSource>();
					dataSource.Name = document.Name;
					dataSource.Description = document.Description;
					e.Document = JObject.FromObject(dataSource);
				}
			});
			importHandlers.BeforeImport<DataSet>(e =>
			{
				UpdateImportedId<DataSource>(e, "DataSourceId");
				// Datasets get the same server-link rewriting as reports, after their DataSourceId
				// is mapped.
				e.Data = UpdateReportLinks(e.Document, e.Data, e.Mapper);
			});
			importHandlers.BeforeImport<ResourceSetting>(e => { UpdateImportedId<Theme>(e, "DefaultThemeId"); });
			importHandlers.BeforeImport<DocumentTag>(e =>
			{
				UpdateImportedId<Report>(e, "DocumentId");
				UpdateImportedIds<Tag>(e, "Tags");
			});
			importHandlers.AfterImport<Report>(e =>
			{
				var documentTagsCollection = e.Session.DocumentTags();
				var documentTags = documentTagsCollection
					.Find<DocumentTag>(dt => dt.DocumentId == e.Id)
					.ToArray();
				if (documentTags.Any())
				{
					// After a report is imported, each of its document tags is given the report's
					// ACL, so the tags carry the same access rules as the document.
					var acl = e.Session.RetrieveAcl(e.CollectionName, e.Id);
					documentTags.ForEach(dt => documentTagsCollection.ReplaceAcl(dt.Id, acl));
				}
			});
		}

		static byte[] UpdateModelConnection(byte[] data, IImportMapper mapper)
		{
			if (data == null)
			{
				return null;
			}
			// Only the first matching Value element is rewritten. Its text is prefixed with "$"
			// before the lookup in the resources collection, unlike UpdateImportedId, which passes
			// ids unchanged.
			return PatchXml(data, "sm",
				"/sm:SemanticModel/sm:CustomProperties/sm:CustomProperty[@Name='EmbeddedResourceId']/sm:Value",
				element =>
				{
					var embeddedResourceId = element.Value;
					var resourceId = mapper.MapId("$" + embeddedResourceId, ResourcesCollectionName);
					element.Value = (string)resourceId;
				});
		}

		static byte[] UpdateReportLinks(JObject report, byte[] data, IImportMapper mapper)
		{
			if (data == null)
			{
				return null;
			}

			var regex = new Regex(@"server:///(?<type>[\w]+)/(?<id>[\w\s]+)");
			var changed = false;
			var content = Encoding.UTF8.GetString(data);
			var patchedContent = regex.Replace(content, match =>
			{
				// Any match marks the content as changed, even if the rewritten link turns out to
				// be the same text.
				changed = true;
				var typeString = match.Groups["type"].Value;
				var oldId = match.Groups["id"].Value;
				ResourceLinkType type;
				// The type is parsed without regard to case. A type name that is not a
				// ResourceLinkType value aborts the import of this document.
				if (!Enum.TryParse(typeString, true, out type))
				{
					throw new InvalidOperationException("Invalid server resource link with type " + typeString);
				}
				// The raw type text from the link is passed as the collection name, and the old id
				// gets a "$" prefix, as in UpdateModelConnection.
				var newId = mapper.MapId("$" + oldId, typeString).ToString();
				var link = ResourceLink.Create(type, newId);
				return link.ToString();
			});
			if (!changed)
			{
				// With no links found, the original array is returned untouched, so it is not
				// re-encoded.
				return data;
			}
			return Encoding.UTF8.GetBytes(patchedContent);
		}

		static byte[] UpdateSharedPolicyTemplate(byte[] data)
		{
			// A whole number of seconds becomes an XML duration. For example, 90 becomes TimeSpan
			// 00:01:30 and then "PT1M30S". Values that do not parse as integers are left as they
			// are.
			return PatchXml(data, "", "//CachePolicy/AbsoluteExpirationAppendage", element =>
			{
				int value;
				if (Int32.TryParse(element.Value, out value))
				{
					element.Value = XmlConvert.ToString(TimeSpan.FromSeconds(value));
				}
			});
		}

		/// <summary>
		/// Returns null for null data. It returns the original bytes when there is no root or no
		/// matching element. Otherwise it applies the action to the first matching element and
		/// re-serializes the document.
		/// </summary>
		static byte[] PatchXml(byte[] data, string nsPrefix, string xpath, Action<XElement> action)
		{
			if (data == null)
			{
				return null;
			}

			var document = XDocument.Load(new StreamReader(new MemoryStream(data)));
			if (document.Root == null)
			{
				return data;
			}

			// The root's default namespace is bound to nsPrefix, so prefixed XPath steps such as
			// "sm:" resolve against the document's own namespace.
			var ns = document.Root.GetDefaultNamespace();
			var manager = new XmlNamespaceManager(new NameTable());
			manager.AddNamespace(nsPrefix, ns.NamespaceName);
			var element = document.XPathSelectElement(xpath, manager);
			if (element == null)
			{
				return data;
			}

			action(element);
			return XDocumentToBytes(document);
		}

		static byte[] XDocumentToBytes(XDocument document)
		{
			using (var stream = new MemoryStream())
			{
				using (var writer = new XmlTextWriter(stream, Encoding.UTF8))
				{
					document.Save(writer);
					writer.Flush();
					// The bytes are read while the writer is still open, because disposing the
					// writer also closes the underlying stream.
					return stream.ToArray();
				}
			}
		}

		static void UpdateImportedId<T>(BeforeImportHandlerArgs e, string idProperty)
		{
			// Missing or empty ids are left as they are. Other ids are replaced with the mapper's
			// id for the collection of T.
			var oldId = e.Document.Value<string>(idProperty);
			if (String.IsNullOrEmpty(oldId))
			{
				return;
			}
			var collectionName = Conventions.GetCollectionName<T>();
			e.Document[idProperty] = e.Mapper.MapId(oldId, collectionName).ToString();
		}

		static void UpdateImportedIds<T>(BeforeImportHandlerArgs e, string idArrayProperty)
		{
			// A missing array property is skipped. Otherwise every entry is mapped to the new id
			// in the collection of T, in the same order.
			var oldIdsArray = e.Document.Value<JArray>(idArrayProperty);
			if (oldIdsArray == null)
			{
				return;
			}

			var collectionName = Conventions.GetCollectionName<T>();
			e.Document[idArrayProperty] = new JArray(oldIdsArray.Select(id => e.Mapper.MapId(id.ToString(), collectionName).ToString()).Cast<object>().ToArray());
		}

		internal static void UseExport(ExportHandler exportHandler)
		{
			exportHandler.BeforeExportToJsonHandler(e =>
			{
				if (e.CollectionName == ArsCollections.DataSources)
				{
					// Exported data sources carry decrypted connection properties in the JSON,
					// taken from a decrypted copy of the document.
					e.Document.Value["ConnectionProperties"] =
						JObject.FromObject(e.Document.Value.ToObject<DataSource>().Decrypt())["ConnectionProperties"];
				}
			});
			exportHandler.BeforeExportToZipHandlerToZip(e =>
			{
				if (e.CollectionName == ArsCollections.DataSources)
				{
					// For zip export, the data source's XML payload is passed through
					// DecryptConnectionString.
					e.Data = DecryptConnectionString(e.Data);
				}
			});
		}

		static Stream DecryptConnectionString(Stream xmlcontent)
		{
			// The reader leaves the stream open, so the original stream can be rewound and
			// returned on the paths that make no change.
			using (var sr = new StreamReader(xmlcontent, Encoding.UTF8, true, 1024, true))
			{
				// With XmlResolver set to null, no external resources are fetched while the XML
				// loads.
				var xd = new XmlDocument { XmlResolver = null };
				xd.LoadXml(sr.ReadToEnd());
				var connectStringNodes = xd.GetElementsByTagName("ConnectString");
				// Decryption is attempted only when there is exactly one ConnectString element.
				// With zero or several, the original stream is returned.
				if (connectStringNodes.Count == 1)
				{
					try
					{
						connectStringNodes[0]
						.InnerText = connectStringNodes[0].InnerText.Decrypt();

					}
					catch (Exception ex)
					{
						DiagContext.Storage.TraceWarning("Failed to decrypt SharedDataSource: {0}", ex.Message);
						// On a decryption failure, the original, still encrypted content is
						// exported and a warning is written to the trace.
						xmlcontent.Position = 0;
						return xmlcontent;
					}
					// The result is a new stream built from the modified document, not from the
					// caller's stream.
					return new MemoryStream(Encoding.UTF8.GetBytes(xd.InnerXml));
				}

				xmlcontent.Position = 0;
				return xmlcontent;
			}

		}

		private static void UseTriggers(DocumentEngineTriggers triggers, IServiceProvider serviceProvider)
		{
			// Inserts made as Users.LocalAdmin skip the licence check, which lets Create seed data
			// and set permissions whatever the licence state.
			Action<TriggerArgs> checkLicense = e =>
			{
				var currentUser = e.Session.GetCurrentUser();
				if (currentUser == Users.LocalAdmin)
				{
					return;
				}
				CheckLicense(serviceProvider);
			};

			triggers.BeforeInsert<Report>(checkLicense);
			triggers.BeforeInsert<Model>(checkLicense);
			triggers.BeforeInsert<DataSource>(checkLicense);
			triggers.BeforeInsert<DataSet>(checkLicense);
			triggers.BeforeInsert<ReportStyle>(checkLicense);
			triggers.BeforeInsert<Theme>(checkLicense);
			triggers.BeforeInsert<ReportSchedule>(checkLicense);
			triggers.BeforeInsert<ScheduleTemplate>(checkLicense);
			triggers.BeforeInsert<ModelDraft>(checkLicense);
			triggers.BeforeInsert<StyleSheet>(checkLicense);
			triggers.BeforeInsert<Image>(checkLicense);
			triggers.BeforeInsert<Printer>(checkLicense);

			// Deleting any of these documents first deletes the DocumentTag entries that point to
			// it.
			triggers.BeforeDelete<Report>(RemoveDocumentTags);
			triggers.BeforeDelete<Model>(RemoveDocumentTags);
			triggers.BeforeDelete<ModelDraft>(RemoveDocumentTags);
			triggers.BeforeDelete<Theme>(RemoveDocumentTags);
			triggers.BeforeDelete<Resource>(RemoveDocumentTags);
			triggers.BeforeDelete<ScheduleTemplate>(RemoveDocumentTags);
			triggers.BeforeDelete<DataSource>(RemoveDocumentTags);
			triggers.BeforeDelete<DataSet>(RemoveDocumentTags);
			triggers.BeforeDelete<ReportStyle>(RemoveDocumentTags);
			triggers.BeforeDelete<StyleSheet>(RemoveDocumentTags);

			// Tags must have a non-blank name, but they are not checked for uniqueness or special
			// characters.
			AddNameTrigger<Tag>(triggers);

			AddUniqueNameTrigger<Report>(triggers);
			AddUniqueNameTrigger<Model>(triggers);
			AddUniqueNameTrigger<DataSource>(triggers);
			AddUniqueNameTrigger<DataSet>(triggers);
			AddUniqueNameTrigger<Theme>(triggers);
			AddUniqueNameTrigger<ReportStyle>(triggers);
			AddUniqueNameTrigger<ScheduleTemplate>(triggers);
			AddUniqueNameTrigger<StyleSheet>(triggers);
			AddUniqueNameTrigger<Image>(triggers);
			// Printer names are unique without regard to case. The other types use case-sensitive
			// invariant comparison, so "Sales" and "sales" may both exist as reports but not as
			// printers.
			AddUniqueNameTrigger<Printer>(triggers, StringComparison.InvariantCultureIgnoreCase);

			AddValidNameTrigger<Report>(triggers);
			AddValidNameTrigger<Model>(triggers);
			AddValidNameTrigger<DataSource>(triggers);
			AddValidNameTrigger<DataSet>(triggers);
			AddValidNameTrigger<ReportStyle>(triggers);
			AddValidNameTrigger<Theme>(triggers);
			AddValidNameTrigger<ReportSchedule>(triggers);
			AddValidNameTrigger<ScheduleTemplate>(triggers);
			AddValidNameTrigger<ModelDraft>(triggers);
			AddValidNameTrigger<StyleSheet>(triggers);
			AddValidNameTrigger<Image>(triggers);

			// The per-type trigger sets are registered after the generic name and licence
			// triggers.
			DataSetsTriggers.Use(triggers);
			DocumentTagTriggers.Use(triggers);
			ModelsTriggers.Use(triggers);
			ReportsTriggers.Use(triggers, serviceProvider);
			RolesTriggers.Use(triggers);
			TagsTriggers.Use(triggers);
			UiSettingsTriggers.Use(triggers);
			DeleteTriggers.Use(triggers);
			UsersTriggers.Use(triggers);
		}

		private static void RemoveDocumentTags(TriggerArgs e)
		{
			// The lookup and deletes run as Users.LocalAdmin, so removing tags does not depend on
			// the deleting user's rights on DocumentTags.
			using (var docSession = e.Session.As<IDocumentSession>().Impersonate(Users.LocalAdmin))
			{
				var documentTagsCollection = docSession.DocumentTags();
				var documentTags = documentTagsCollection
					.Find<DocumentTag>(dt => dt.DocumentId == e.Old.Id)
					.ToArray();
				foreach (var documentTag in documentTags)
				{
					docSession.Delete<DocumentTag>(documentTag.Id);
				}
			}
		}
		/// <summary>
		/// Registers the same non-blank name check for both inserts and updates of T.
		/// </summary>
		private static void AddNameTrigger<T>(DocumentEngineTriggers triggers)
		{
			triggers.BeforeInsert<T>(CheckDocumentNameIsNotEmpty);
			triggers.BeforeUpdate<T>(CheckDocumentNameIsNotEmpty);
		}

		private static void AddUniqueNameTrigger<T>(DocumentEngineTriggers triggers, StringComparison comparisonType = StringComparison.InvariantCulture)
		{
			// The collection name is worked out from T inside the handler, and the comparison type
			// is captured for the check.
			triggers.BeforeInsert<T>(e => { CheckDocumentNameIsNotEmptyAndUnique(e, Conventions.GetCollectionName<T>(), comparisonType); });
			triggers.BeforeUpdate<T>(e => { CheckDocumentNameIsNotEmptyAndUnique(e, Conventions.GetCollectionName<T>(), comparisonType); });
		}

		private static void AddValidNameTrigger<T>(DocumentEngineTriggers triggers)
		{
			triggers.BeforeInsert<T>(e => { CheckDocumentNameIsValid(e); });
			triggers.BeforeUpdate<T>(e => { CheckDocumentNameIsValid(e); });
		}

		private static void CheckDocumentNameIsNotEmpty(TriggerArgs e)
		{
			// A null name, an empty name and a name of only whitespace are all rejected.
			if (String.IsNullOrWhiteSpace(e.New.Value.Value<string>("Name")))
			{
				throw new ArsException("InvalidDocumentName", SR.DocumentNameIsNullOrEmpty);
			}
		}

		private static void CheckDocumentNameIsValid(TriggerArgs e)
		{
			var name = e.New.Value.Value<string>("Name");
			// A name that matches NameRegex is rejected. For example, ".hidden" and "a/b" both
			// fail, while "a.b" passes.
			if (NameRegex.IsMatch(name))
			{
				throw new ArsException("InvalidName", SR.SpecCharsMessage);
			}
		}

		private static void CheckDocumentNameIsNotEmptyAndUnique(TriggerArgs e, string collectionName, StringComparison comparisonType)
		{
			// Documents whose new status is UpToDate skip both the empty-name check and the
			// uniqueness check.
			if (e.NewStatus == DocumentStatus.UpToDate)
				return;

			var name = e.New.Value.Value<string>("Name");
			if (String.IsNullOrWhiteSpace(name))
			{
				throw new ArsException("InvalidDocumentName", SR.DocumentNameIsNullOrEmpty);
			}

			// An update that keeps the same name, under the given comparison, skips the scan, so a
			// document never clashes with itself.
			if (e.Old != null && String.Equals(e.Old.Value.Value<string>("Name"), name, comparisonType))
				return;

			// The whole collection is scanned on each insert, and on each update that changes the
			// name.
			if (e.Session.GetCollection(collectionName).Scan().Any(d => String.Equals(d.Value.Value<string>("Name"), name, comparisonType)))
			{
				throw new ArsException("DuplicateDocumentName", SR.DocumentNameIsNotUnique, collectionName);
			}
		}


		private static void CheckLicense(IServiceProvider serviceProvider)
		{
			var licenseStatus = GetLicenseStatus(serviceProvider);
			// Only the Invalid and Expired states block the insert; any other status lets it
			// through.
			if (licenseStatus == LicenseStatus.Invalid)
			{
				throw ArsException.InvalidLicenseException();
			}
			if (licenseStatus == LicenseStatus.Expired)
			{
				throw ArsException.ExpiredLicenseException();
			}
		}

		private static LicenseStatus GetLicenseStatus(IServiceProvider serviceProvider)
		{
			ILicenseManager lmgr = serviceProvider.Get<ILicenseManager>();
			// With no licence manager registered, the status is Invalid and the insert is
			// rejected.
			return lmgr != null ? lmgr.GetLicenseStatus(SubjectFactory.GetControllerId()) : LicenseStatus.Invalid;
		}
	}
}
