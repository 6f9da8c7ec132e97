/*
 * Builds and configures the embedded document engine behind server storage. It registers every
 * document type, creates the collections, stamps or upgrades the schema version, grants baseline
 * permissions and can seed the store from an import file. Import handlers rewrite incoming
 * documents before they are stored: they remap cross-document ids through the import mapper and
 * patch ids held inside report, model and schedule XML payloads. Triggers enforce integrity on
 * insert, update, delete and ACL change, with license checks, name rules, refusal to delete
 * documents still in use, and cascading cleanup of document tags, tags, role root tags, resources
 * and schedules. Create calls BuildEngine, which attaches UseTriggers and UseImport before any
 * session is opened, so the seeding import in Create already passes through the import handlers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Security;
using QuaveRen.Server.Servicing;
using QuaveRen.Server.Storage.Resources;
using QuaveRen.Server.Storage.Updater;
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
        /// Version written to a store that reports none; BuildEngine stamps it only when DbVersion
        /// is null, and otherwise hands the store to the updater chain.
        /// </summary>
        internal const int SchemaVersion = 13;

        /// <summary>
        /// Resolved once from the document types; these are the target collections when ids read
        /// out of report, theme and model payloads are mapped with a "$" prefix during import.
        /// </summary>
        private static readonly string ReportsCollectionName = TeslaDb.Common.Conventions.GetCollectionName<Report>();
        private static readonly string ThemeCollectionName = TeslaDb.Common.Conventions.GetCollectionName<Theme>();
        private static readonly string ResourcesCollectionName = TeslaDb.Common.Conventions.GetCollectionName<Resource>();

        /// <summary>
        /// Builds the engine and applies the baseline permissions, with no seed file and a
        /// temporary expiration period of 0.
        /// </summary>
        public static IDocumentEngine Create(IServiceProvider serviceProvider, bool overwriteExisting, FileInfo databaseFile)
        {
            return Create(serviceProvider, overwriteExisting, databaseFile, null, 0);
        }

        /// <summary>
        /// Builds the engine, seeds it from importFile when that file exists, then ensures the
        /// baseline permissions and returns the engine. A null or missing importFile is skipped
        /// without error. A failing import is traced and swallowed, so the engine is still returned
        /// with permissions applied. Every session opened here is disposed before return, and the
        /// caller owns the returned engine.
        /// </summary>
        public static IDocumentEngine Create(IServiceProvider serviceProvider, bool overwriteExisting, FileInfo databaseFile, FileInfo importFile, int temporaryExpirationPeriod = 0)
        {
            var engine = BuildEngine(serviceProvider, overwriteExisting, databaseFile, temporaryExpirationPeriod);
            if (importFile != null && importFile.Exists)
            {
                try
                {
                    // FileShare.Read lets other readers open the seed file during the import but
                    // refuses writers.
                    using (var stream = new FileStream(importFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // IRootSession is the session type that exposes Import here; it runs as
                        // the local administrator.
                        using (var session = engine.OpenSession<IRootSession>(Users.LocalAdmin))
                        {
                            // The format is chosen from the extension alone, ignoring case:
                            // "seed.ZIP" is read as a zip archive, while "seed.json" or a name
                            // with no extension is read as a plain stream.
                            bool zip = string.Equals(Path.GetExtension(importFile.FullName), ".zip", StringComparison.OrdinalIgnoreCase);
                            // Overwrite sharing is requested only on this seeding path; the
                            // standalone Import method below leaves SharingBehavior unset.
                            session.Import(stream, new ImportOptions { Zip = zip, SharingBehavior = SharingBehavior.Overwrite });
                            // Commits the imported documents. If Import throws, this line is
                            // skipped and control goes to the catch below.
                            session.ApplyChanges();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is only traced, not rethrown, so an unreadable or corrupt seed
                    // file still produces a working engine, just without the seed data.
                    DiagContext.Storage.TraceError("Failed to import initial storage data from file {0} with error {1}", importFile.FullName, ex);
                }
            }

            // This session is separate from the import session, so the grants below are committed
            // even when the import failed.
            using (var session = engine.OpenSession(Users.LocalAdmin))
            {
                // Authenticated users may create tags, document tags, style sheets and images, and
                // may read themes, resource settings and styles.
                session.EnsurePermissions("Everyone",
                                          new Permission(ArsCollections.Tags, Operations.Create),
                                          new Permission(ArsCollections.DocumentTags, Operations.Create),
                                          new Permission(ArsCollections.StyleSheets, Operations.Create),
                                          new Permission(ArsCollections.Images, Operations.Create),
                                          new Permission(ArsCollections.Themes, Operations.Read),
                                          new Permission(ArsCollections.ResourceSettings, Operations.Read),
                                          new Permission(ArsCollections.Styles, Operations.Read));
                // Anonymous callers get read access only, to tags, themes, resource settings and
                // styles, with no create rights.
                session.EnsurePermissions("Anonymous",
                                          new Permission(ArsCollections.Tags, Operations.Read),
                                          new Permission(ArsCollections.Themes, Operations.Read),
                                          new Permission(ArsCollections.ResourceSettings, Operations.Read),
                                          new Permission(ArsCollections.Styles, Operations.Read));

                // The agent role name comes from AgentAuthorization in this same session. Agents
                // receive read access to data sources and nothing else here.
                string agentUserRole = AgentAuthorization.EnsureAgentRole(session);
                
                session.EnsurePermissions(agentUserRole,
                                          new Permission(ArsCollections.DataSources, Operations.Read));

                // A single ApplyChanges commits all three permission sets together.
                session.ApplyChanges();

                // The engine is returned from inside the using block: the session is disposed on
                // the way out, but the engine is not.
                return engine;
            }
        }

        /// <summary>
        /// Builds the engine over databaseFile with every document type registered and the triggers
        /// and import handlers attached, then creates the collections and brings the schema version
        /// up to date. overwriteExisting maps directly onto CreateNew. serviceProvider is captured
        /// by the trigger closures; Import passes null for it.
        /// </summary>
        private static IDocumentEngine BuildEngine(IServiceProvider serviceProvider, bool overwriteExisting, FileInfo databaseFile, int temporaryExpirationPeriod = 0)
        {
            // TemporaryExpirationPeriod passes through unchanged, and 0 is what every shown caller
            // uses unless Create receives a value. WithTriggers takes a lambda, so UseTriggers
            // runs when the builder invokes it, and serviceProvider is captured for the license
            // and schedule triggers.
            var engine = new EngineBuilder { DbFile = databaseFile, CreateNew = overwriteExisting, TemporaryExpirationPeriod = temporaryExpirationPeriod }
                .WithTriggers(triggers => UseTriggers(triggers, serviceProvider))
                .WithImportHandlers(UseImport)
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
                .Build();

            // Creates a collection for each name the engine reports. These changes are committed
            // before the version check, so the updater chain below runs against the full set of
            // collections.
            using (var session = engine.OpenSession<IRootSession>(Users.LocalAdmin))
            {
                foreach (var collectionName in engine.GetCollections())
                {
                    session.CreateCollection(collectionName);
                }

                session.ApplyChanges();

                // A null version means the store was never stamped, as with a newly created file,
                // so it receives SchemaVersion directly. Any stored version goes to the updater
                // chain instead.
                if (session.DbVersion() == null)
                {
                    session.SetDbVersion(SchemaVersion);
                    session.ApplyChanges();
                }
                else
                {
                    // The updater chain works on this same root session, opened as the local
                    // administrator.
                    var updaters = ArsDocumentUpdatersChain.Create();
                    updaters.Update(session);
                }
            }

            return engine;
        }

        /// <summary>
        /// Builds an engine with CreateNew set on databaseFile, imports importFile into it and
        /// returns the mapper that records how imported ids were assigned. No service provider is
        /// passed. The session runs as the local administrator, and the license trigger returns for
        /// that user before it would reach CheckLicense with the null provider.
        /// </summary>
        public static IImportMapper Import(FileInfo databaseFile, FileInfo importFile)
        {
            // Unlike Create, which quietly skips an absent seed file, this method throws for a
            // null argument and for an import file that does not exist.
            if (databaseFile == null)
                throw new ArgumentNullException("databaseFile");
            if (importFile == null)
                throw new ArgumentNullException("importFile");
            if (!importFile.Exists)
                throw new ArgumentException("Import file does not exists");

            // The true argument maps to CreateNew, so this always starts from a newly created
            // database at databaseFile.
            var engine = BuildEngine(null, true, databaseFile);
            using (var stream = new FileStream(importFile.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var session = engine.OpenSession<IRootSession>(Users.LocalAdmin))
                {
                    bool zip = string.Equals(Path.GetExtension(importFile.FullName), ".zip", StringComparison.OrdinalIgnoreCase);
                    // No SharingBehavior is set, unlike the Overwrite used by the seeding path in
                    // Create.
                    var mapper = session.Import(stream, new ImportOptions { Zip = zip });
                    session.ApplyChanges();
                    // Returned after ApplyChanges, so the import has been committed before the
                    // caller receives the mapper.
                    return mapper;
                }
            }
        }

        /// <summary>
        /// Migration step for a store at version 12. It sets the default theme from the stored
        /// flag, builds DocumentTag entries from report tag arrays, and then exports and re-imports
        /// each named collection without content or ACLs so that the BeforeImport handlers rewrite
        /// each document. Finally it stamps SchemaVersion. For example, version 12 runs every step
        /// and ends at 13, while version 13 or a null version returns at once without changes.
        /// </summary>
        private static void UpdateDocumentStore(IRootSession session)
        {
            var version = session.DbVersion();
            if (version != 12 || version == null)
            {
                return;
            }

            UpdateDefaultTheme(session);
            FillDocumentTags(session);

            var collectionNames = new[] {"reports", "models", "modeldrafts", "themes", "reportstyles", "recources", "scheduletemplates", "datasources", "datasets", "scheduletemplates"};

            foreach (var collectionName in collectionNames)
            {
                // Each collection round-trips through its own in-memory stream, which is rewound
                // so Import reads from the first byte.
                var stream = new MemoryStream();
                // Include restricts the export to one collection. Content and ACLs are left out on
                // both sides, so only the document bodies pass through the import handlers.
                session.Export(stream, new ExportOptions{IncludeContent = false, IncludeAcl = false, Include = new HashSet<string>{collectionName}});
                stream.Seek(0, SeekOrigin.Begin);
                session.Import(stream, new ImportOptions{ImportContent = false, ImportAcl = false});
            }

            // The version stamp and every change made by the steps above are committed by this one
            // ApplyChanges.
            session.SetDbVersion(SchemaVersion);
            session.ApplyChanges();
        }

        /// <summary>
        /// Scans the raw JSON of the themes collection for the first document whose "IsDefault"
        /// value is true and passes its id to the session's UpdateDefaultTheme. When no theme
        /// carries the flag, nothing changes.
        /// </summary>
        private static void UpdateDefaultTheme(IRootSession session)
        {
            var theme = session.GetCollection("themes").Scan().FirstOrDefault(t => t.Value.Value<bool>("IsDefault"));
            if (theme == null)
            {
                return;
            }
            session.UpdateDefaultTheme(theme.Id);
        }

        /// <summary>
        /// Turns the tag ids stored on each report into DocumentTag records, one per tag. A system
        /// tag gets UserRoleId -1, the value the DocumentTag insert trigger accepts from any user.
        /// Any other tag is treated as personal and gets the id of the "user$" role of the user
        /// named in the tag's CreatedBy.
        /// </summary>
        private static void FillDocumentTags(IRootSession session)
        {
            // Ids of all system tags, used below to split each report's tag list into system and
            // personal ids.
            var systemTagIds = session.GetCollection<Tag>().Scan().Where(t => t.Value.IsSystem).Select(t => t.Id).ToArray();
            // Maps each non-system tag id to its creator's personal role id, matching "user$" +
            // CreatedBy against role names without regard to case. For example, a tag created by
            // "ann" maps to the id of a role named "user$ann" or "user$Ann". First throws when no
            // such role exists, which aborts the whole step.
            var personalTegsUserRoleIds = session.GetCollection<Tag>().Find(t => !t.IsSystem)
                .Select(tag => new { tag, userRole = "user$" + tag.CreatedBy })
                .Select(d => new { d, userRoleId = ArsDocumentCollections.Roles(session).First(r => string.Equals(r.Name, d.userRole, StringComparison.OrdinalIgnoreCase)).Id })
                .Select(t => new { t.d.tag.Id, t.userRoleId })
                .ToDictionary(t => t.Id, t => t.userRoleId);
            var documentTagCollection = session.GetCollection<DocumentTag>();
            var reports = session.GetCollection("reports").Scan();
            foreach (var report in reports)
            {
                var reportId = report.Id;
                // Tag ids are read from the report's raw JSON "Tags" array and converted to
                // DocumentId.
                var documentTags = report.Value.Value<JArray>("Tags")
                    .IfNotNull(x => x.Select(t => t.ToObject<DocumentId>())).ToArray();
                // Each system tag becomes its own record holding a single tag id, so a report with
                // three system tags yields three DocumentTag records.
                var systemTags = documentTags.Where(i => systemTagIds.Contains(i))
                    .Select(systemTagId =>
                        new DocumentTag {UserRoleId = -1, DocumentId = reportId, Tags = new[] { systemTagId }});
                foreach (var systemTag in systemTags)
                {
                    documentTagCollection.Add(systemTag, null);
                }
                // Every id that is not a system tag is looked up in the personal-role map. An id
                // missing from that map makes the dictionary indexer throw KeyNotFoundException
                // while this sequence is enumerated.
                var personalTags = documentTags.Where(i => systemTagIds.NotIn(i))
                    .Select(personalTagId =>
                        new DocumentTag {UserRoleId = personalTegsUserRoleIds[personalTagId], DocumentId = reportId, Tags = new[] { personalTagId }});
                foreach (var personalTag in personalTags)
                {
                    documentTagCollection.Add(personalTag, null);
                }
            }
        }

        /// <summary>
        /// Registers the import handlers on the engine. Following the comment below, the handlers
        /// for one type are chained in registration order. The first group therefore round-trips
        /// each document through its typed class, and the later handlers for the same type remap
        /// ids and patch payloads on that normalised document.
        /// </summary>
        internal static void UseImport(DocumentEngineImportHandlers importHandlers)
        {
            // We import Models and DataSets with their connections replaced by id of embedded resource (to remove unnecessary password) and
            // after this we use the embedded resource id as is, but we need to import also these resources to support this.
            // When we use MapId (after import), it replaces id to a new or existing one, we must filter only these records without the embedded resource.
            importHandlers.BeforeImport<Model>(e => {
                /* Because other import handlers add some javascript fields, we must to replace the type explicitly.
                 * If we don't, the inner Newtonsoft.Json deserializer uses correct type with serializer (reads the Type json field),
                 * but the DocumentEngine does its own same algorithm and takes the type from IImportHandler.
                 * In this case this leads to incomplete fields of model and the whole model is empty after model import.
                 * So we must to replace the whole object by our class object explicitly.
                 * Also this occurs with other document classes too.
                 * In this place it is a redundant code, but replaces the correct type that is used by TeslaDb.Documents import handler and the rest
                 * other import handlers are chained after this and benefit from the correct type.
                 */
                e.Document = JObject.FromObject(e.Document.ToObject<Model>());
            });
            // Same typed round-trip as for Model, so the later ModelDraft handler that patches the
            // connection sees a document shaped by the ModelDraft class.
            importHandlers.BeforeImport<ModelDraft>(e => {
                e.Document = JObject.FromObject(e.Document.ToObject<ModelDraft>());
            });
            // Typed round-trip for themes. A theme that carries payload data is rebuilt again from
            // that payload by the later Theme handler.
            importHandlers.BeforeImport<Theme>(e => {
                e.Document = JObject.FromObject(e.Document.ToObject<Theme>());
            });
            importHandlers.BeforeImport<ReportStyle>(e => {
                e.Document = JObject.FromObject(e.Document.ToObject<ReportStyle>());
            });
            importHandlers.BeforeImport<Resource>(e => {
                e.Document = JObject.FromObject(e.Document.ToObject<Resource>());
            });
            importHandlers.BeforeImport<ScheduleTemplate>(e => {
                e.Document = JObject.FromObject(e.Document.ToObject<ScheduleTemplate>());
            });
            importHandlers.BeforeImport<DataSource>(e => {
                e.Document = JObject.FromObject(e.Document.ToObject<DataSource>());
            });
            importHandlers.BeforeImport<DataSet>(e => {
                e.Document = JObject.FromObject(e.Document.ToObject<DataSet>());
            });
            // This round-trip is registered before the Report handler that remaps ids, so that
            // handler reads property names as the Report class serialises them.
            importHandlers.BeforeImport<Report>(e => {
                e.Document = JObject.FromObject(e.Document.ToObject<Report>());
            });
            // Rewrites a report's references to other imported documents. Subreport ids, the
            // assembly resource id and the theme id are mapped to their assigned ids, IsSubreport
            // is recomputed, and the report definition bytes are patched so the links inside them
            // point at mapped ids.
            importHandlers.BeforeImport<Report>(e => {
                UpdateImportedIds<Report>(e, "SubreportIds");
                UpdateImportedId<Resource>(e, "AssemblyResourceId");
                UpdateImportedId<Theme>(e, "ThemeId");
                // IsSubreport becomes true when any report in the session lists the incoming
                // report's id (e.Id) in its SubreportIds.
                e.Document["IsSubreport"] = e.Session.GetCollection<Report>().Where(r => r.SubreportIds != null && r.SubreportIds.Contains(e.Id)).Any();
                var data = UpdateReportLinks(e.Document, e.Data, e.Mapper);
                e.Data = data;
                // IsMaster and IsCpl are derived from the patched bytes, and only for
                // DataDynamicsReport documents that carry data. Other report types keep whatever
                // flags arrived with the import.
                if (e.Data != null && (ReportType)e.Document["Type"].ToEnum(typeof(ReportType)) == ReportType.DataDynamicsReport)
                {
                    e.Document["IsMaster"] = ReportUtility.IsMaster(new MemoryStream(e.Data));
                    e.Document["IsCpl"] = ReportUtility.IsCpl(new MemoryStream(e.Data));
                }
            });
            // Child tag ids are remapped into the tags collection, so a nested tag hierarchy
            // survives the id changes.
            importHandlers.BeforeImport<Tag>(e =>
            {
                UpdateImportedIds<Tag>(e, "ChildTags");
            });
            // The embedded resource id inside model and draft payloads is remapped; a null payload
            // stays null.
            importHandlers.BeforeImport<Model>(e => e.Data = UpdateModelConnection(e.Data, e.Mapper));
            importHandlers.BeforeImport<ModelDraft>(e => e.Data = UpdateModelConnection(e.Data, e.Mapper));
            // For a theme with payload data, the whole document is replaced by DescribeTheme's
            // description of the payload bytes, keeping only the imported Name and Description. A
            // theme without data keeps its round-tripped document.
            importHandlers.BeforeImport<Theme>(e => {
                if (e.Data == null)
                {
                    return;
                }
                var data = DescribeImpl.DescribeTheme(e.Data);
                var theme = e.Document.ToObject<Theme>();
                data.Name = theme.Name;
                data.Description = theme.Description;
                e.Document = JObject.FromObject(data);
            });
            // Rewrites the cache expiration in schedule template payloads from seconds into
            // duration form; see UpdateSharedPolicyTemplate.
            importHandlers.BeforeImport<ScheduleTemplate>(e => e.Data = UpdateSharedPolicyTemplate(e.Data));
            // Schedules are re-pointed at the mapped report id and schedule template id.
            importHandlers.BeforeImport<ReportSchedule>(e => {
                 UpdateImportedId<Report>(e, "ReportId");
                 UpdateImportedId<ScheduleTemplate>(e, "TemplateId");
            });
            importHandlers.BeforeImport<User>(e =>
            {
                // replace an existing user with the same name by the imported one
                var name = e.Document.Value<string> ("Name");
                // A null or empty name skips the removal. The match is exact (==), unlike the
                // case-insensitive name checks in ValidateUser.
                if (!string.IsNullOrEmpty(name))
                {
                    e.Session.GetCollection<User>().Remove(user => user.Name == name);
                }
            });
            // A data set's DataSourceId is mapped into the data sources collection, keeping the
            // link to an imported data source.
            importHandlers.BeforeImport<DataSet>(e =>
            {
                UpdateImportedId<DataSource>(e, "DataSourceId");
            });
            // The default theme reference in resource settings follows the theme's mapped id.
            importHandlers.BeforeImport<ResourceSetting>(e =>
            {
                UpdateImportedId<Theme>(e, "DefaultThemeId");
            });
            // A document tag is re-pointed at the mapped report id, and each tag id in its Tags
            // array is mapped into the tags collection.
            importHandlers.BeforeImport<DocumentTag>(e =>
            {
                UpdateImportedId<Report>(e, "DocumentId");
                UpdateImportedIds<Tag>(e, "Tags");
            });
            // After a report is imported, every DocumentTag for its id receives the report's
            // current ACL as it stands. CreateDocumentTagsAcl and UpdateDocumentTagsAcl, by
            // contrast, reduce the ACL to the Read bit.
            importHandlers.AfterImport<Report>(e =>
            {
                var documentTagsCollection = ArsDocumentCollections.DocumentTags(e.Session);
                var existingEntry = documentTagsCollection.Find(dt => dt.DocumentId == e.Id);
                if (existingEntry.Any())
                {
                    var acl = AclHelpers.RetrieveAcl(e.Session, e.CollectionName, e.Id);
                    existingEntry.ForEach(dt => documentTagsCollection.ReplaceAcl(dt.Id, acl));
                }
            });
        }

        /// <summary>
        /// Patches the EmbeddedResourceId custom property of a semantic model payload. The old
        /// value is prefixed with "$", as with every id this file reads out of a payload, mapped
        /// into the resources collection, and written back. Returns null for null data and the
        /// original bytes when the property is absent.
        /// </summary>
        private static byte[] UpdateModelConnection(byte[] data, IImportMapper mapper)
        {
            if (data == null)
            {
                return null;
            }

            // PatchXml binds "sm" to the root element's default namespace, so this path follows
            // whatever namespace the model root declares. Only the first matching element is
            // changed.
            return PatchXml(data, "sm", "/sm:SemanticModel/sm:CustomProperties/sm:CustomProperty[@Name='EmbeddedResourceId']/sm:Value",
                            element =>
                            {
                                var oldResourceId = element.Value;
                                var mappedResourceId = mapper.MapId("$" + oldResourceId, ResourcesCollectionName);
                                element.Value = (string)mappedResourceId;
                            });
        }

        /// <summary>
        /// Remaps report links inside a report definition. The type comes from the document's
        /// "Type" string; a missing or unparsable value returns the bytes untouched. Page and
        /// DataDynamics reports pass through drill-through, subreport and theme mapping in turn,
        /// each stage taking the previous stage's output. ActiveReport passes only through the
        /// subreport mapper, and any other type returns data unchanged.
        /// </summary>
        private static byte[] UpdateReportLinks(JObject report, byte[] data, IImportMapper mapper)
        {
            if (data == null)
            {
                return null;
            }

            var typeObject = report.Value<string>("Type");
            if (typeObject == null)
            {
                return data;
            }

            ReportType type;
            if (!Enum.TryParse<ReportType>(typeObject, out type))
            {
                return data;
            }

            Func<string, string> mapLink = old =>
            {
                // Only a trailing run of hexadecimal characters matches. Any other value is mapped
                // as a whole string.
                var match = Regex.Match(old, "resource://local/report\\?(?<id>[\\da-fA-F]+)$");
                if (match.Success)
                {
                    // update actual report id, because the drill thru and subreports contain full path to report like this:
                    // resource://local/report?<actual_report_id>
                    old = match.Groups["id"].Value;
                }

                var newReportId = mapper.MapId("$" + old, ReportsCollectionName).ToString();
                return "resource://local/report?" + newReportId;
            };
            byte[] result = null;
            switch (type)
            {
                case ReportType.PageReport:
                case ReportType.DataDynamicsReport:
                    var drillthroughMapper = new DrillthroughMapper();
                    // Each later stage falls back to the input bytes when a mapper leaves its
                    // output null.
                    drillthroughMapper.MapFromReferences(new MemoryStream(data), mapLink, out result);
                    var ddrReportsSubreportMapper = new DdrReportsSubreportMapper();
                    byte[] subreportResult;
                    ddrReportsSubreportMapper.MapFromReferences(new MemoryStream(result ?? data), mapLink, out subreportResult);
                    // If the subreport mapper yields null, the drill-through output is kept.
                    result = subreportResult ?? result;
                    // DD and Pages report use the Theme property as report reference here
                    result = UpdateThemeReference(result ?? data, mapper);
                    break;
                case ReportType.ActiveReport:
                    var arsSubreportMapper = new QuaveRenSubreportMapper();
                    arsSubreportMapper.MapFromReferences(new MemoryStream(data), mapLink, out result);
                    break;
            }

            // When no mapper produced bytes, or the type fell through the switch, the original
            // payload is returned.
            return result ?? data;
        }

        private static byte[] UpdateThemeReference(byte[] data, IImportMapper mapper)
        {
            return PatchXml(data, "ns", "//ns:CustomProperties/ns:CustomProperty[ns:Name='Theme']/ns:Value",
                            element =>
                            {
                                var oldThemeId = element.Value;
                                var match = Regex.Match(oldThemeId, "resource://local/theme\\?(?<id>[\\w]+)$");
                                var themeId = match.Success ? match.Groups["id"].Value : oldThemeId;
                                var mappedId = mapper.MapId("$" + themeId, ThemeCollectionName).ToString();
                                element.Value = "resource://local/theme?" + mappedId;
                            });
        }

        /// <summary>
        /// Converts AbsoluteExpirationAppendage from whole seconds to an XML duration string. For
        /// example, "3600" becomes "PT1H". A value that does not parse as an Int32, such as "PT1H"
        /// itself, is left unchanged, so running the step a second time does not change it further.
        /// </summary>
        private static byte[] UpdateSharedPolicyTemplate(byte[] data)
        {
            // The path uses unprefixed names, and the empty prefix is bound to the root's default
            // namespace.
            return PatchXml(data, String.Empty, "//CachePolicy/AbsoluteExpirationAppendage", 
                element => {
                    var oldValue = element.Value;
                    int expectedValue;
                    if (Int32.TryParse(oldValue, out expectedValue)) {
                        element.Value = XmlConvert.ToString(TimeSpan.FromSeconds(expectedValue));
                    }
                });
        }

        /// <summary>
        /// Shared patch helper. It parses data as XML, binds nsPrefix to the root's default
        /// namespace, selects the first element matching xpath, lets action edit it and serialises
        /// the result. Returns null for null input. When there is no root or no match, it returns
        /// the same array without serialising. When a match exists, the document is serialised
        /// again even if action changes nothing.
        /// </summary>
        private static byte[] PatchXml(byte[] data, string nsPrefix, string xpath, Action<XElement> action)
        {
            if (data == null)
            {
                return null;
            }

            // Whitespace-only nodes are dropped on load, so the output layout can differ from the
            // input. With XmlResolver set to null, external resources named in a DTD are not
            // fetched.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = null, IgnoreWhitespace = true };
            XDocument doc;
            using (var reader = XmlReader.Create(new StreamReader(new MemoryStream(data)), settings))
            {
                doc = XDocument.Load(reader);
            }
            if (doc.Root == null)
            {
                return data;
            }
            // The prefix is bound to the default namespace of the root element only; elements in
            // other namespaces do not match the prefixed path.
            var ns = doc.Root.GetDefaultNamespace();
            var manager = new XmlNamespaceManager(new NameTable());
            manager.AddNamespace(nsPrefix, ns.NamespaceName);
            var connectionElement = doc.XPathSelectElement(xpath, manager);
            if (connectionElement == null)
            {
                return data;
            }

            // The action edits the element in place within doc, and the serialisation below picks
            // up the change.
            action(connectionElement);

            return XDocumentToBytes(doc);
        }

        /// <summary>
        /// Writes the document as UTF-8 into a memory stream. Flush runs before ToArray so no
        /// buffered output is missing from the returned bytes.
        /// </summary>
        private static byte[] XDocumentToBytes(XDocument document)
        {
            using (var writer = new MemoryStream())
            {
                using (var xmlWriter = new XmlTextWriter(writer, Encoding.UTF8))
                {
                    document.Save(xmlWriter);
                    xmlWriter.Flush();
                    return writer.ToArray();
                }
            }
        }

        /// <summary>
        /// Replaces one string id property with its mapped id in the collection of T. Unlike the
        /// payload helpers, the stored id is passed to MapId as it is, without a "$" prefix. A null
        /// or empty value leaves the property untouched, so an optional reference such as an absent
        /// ThemeId passes through.
        /// </summary>
        private static void UpdateImportedId<T>(BeforeImportHandlerArgs e, string idProperty)
        {
            var objectId = e.Document.Value<string>(idProperty);
            if (string.IsNullOrEmpty(objectId))
            {
                return;
            }

            var relatedDocumentCollectionName = Conventions.GetCollectionName<T>();
            e.Document[idProperty] = e.Mapper.MapId(objectId, relatedDocumentCollectionName).ToString();
        }

        /// <summary>
        /// Array form of UpdateImportedId: each element is mapped in the collection of T, keeping
        /// its position. A missing array property stays missing, and an empty array is replaced by
        /// a new empty array.
        /// </summary>
        private static void UpdateImportedIds<T>(BeforeImportHandlerArgs e, string idArrayProperty)
        {
            var objectIds = e.Document.Value<JArray>(idArrayProperty);
            if (objectIds == null)
            {
                return;
            }
            
            var collectionName = Conventions.GetCollectionName<T>();
            // Cast<object> passes each mapped string to the JArray constructor as a separate
            // element rather than as a single nested value.
            e.Document[idArrayProperty] = new JArray(objectIds.Select(id => e.Mapper.MapId(id.ToString(), collectionName).ToString()).Cast<object>().ToArray());
        }

        /// <summary>
        /// Registers every storage trigger. Several types have more than one trigger for the same
        /// event, each registered on its own: Report, Theme, DataSource and Tag have several
        /// BeforeDelete triggers, and Role has two AfterDelete triggers. The closures capture
        /// serviceProvider for the license check and schedule removal, and the audit triggers are
        /// added last.
        /// </summary>
        private static void UseTriggers(DocumentEngineTriggers triggers, IServiceProvider serviceProvider)
        {
            // Insert gate for content types. The local administrator is let through; every other
            // user goes through CheckLicense, which throws when the license status is Invalid or
            // Expired.
            Action<TriggerArgs> checkLicenseTrigger = e =>
            {
                if (e.Session.GetCurrentUser() == Users.LocalAdmin)
                {
                    // skip license validation for the local administrator
                    return;
                }
                CheckLicense(serviceProvider);
            };
            triggers.BeforeInsert<Report>(checkLicenseTrigger);
            triggers.BeforeInsert<Model>(checkLicenseTrigger);
            triggers.BeforeInsert<DataSource>(checkLicenseTrigger);
            triggers.BeforeInsert<DataSet>(checkLicenseTrigger);
            triggers.BeforeInsert<ReportStyle>(checkLicenseTrigger);
            triggers.BeforeInsert<Theme>(checkLicenseTrigger);
            triggers.BeforeInsert<ReportSchedule>(checkLicenseTrigger);
            triggers.BeforeInsert<ScheduleTemplate>(checkLicenseTrigger);
            triggers.BeforeInsert<ModelDraft>(checkLicenseTrigger);
            triggers.BeforeInsert<Resource>(checkLicenseTrigger);
            triggers.BeforeInsert<StyleSheet>(checkLicenseTrigger);
            triggers.BeforeInsert<Image>(checkLicenseTrigger);
            // Blocks deletion of the theme named as DefaultThemeId in the first resource-setting
            // document. With no setting document, or no default id in it, any theme may be
            // deleted.
            triggers.BeforeDelete<Theme>(e =>
            {
                var resourceSetting = e.Session.GetCollection<ResourceSetting>().Scan().FirstOrDefault();
                var defaultThemeId = resourceSetting != null ? resourceSetting.Value.DefaultThemeId : null;
                if (defaultThemeId == null || e.Old.Id != defaultThemeId)
                {
                    return;
                }

                throw new ArsException("CannotDeleteDefaultTheme", SR.CannotDeleteDefaultTheme);
            });
            triggers.BeforeDelete<Report>(RemoveDocumentTags);
            triggers.BeforeDelete<Model>(RemoveDocumentTags);
            triggers.BeforeDelete<ModelDraft>(RemoveDocumentTags);
            triggers.BeforeDelete<Theme>(RemoveDocumentTags);
            triggers.BeforeDelete<Resource>(RemoveDocumentTags);
            triggers.BeforeDelete<ScheduleTemplate>(RemoveDocumentTags);
            triggers.BeforeDelete<DataSource>(RemoveDocumentTags);
            triggers.BeforeDelete<DataSet>(RemoveDocumentTags);
            triggers.BeforeDelete<ReportStyle>(RemoveDocumentTags);
            // ValidateUser runs first. When the edited user has the caller's name (compared
            // without case), a new Roles list lacking "Administrator" is refused, and so is an
            // IsApproved value of false. A missing Roles or IsApproved value is not checked. For
            // example, user "Root" saving "root" with Roles ["Editor"] gets
            // SelfDepriveAdminRights.
            triggers.BeforeUpdate<User>(e =>
            {
                ValidateUser(e);
                var userName = e.Old.Value.Value<string>("Name");
                if (string.Equals(e.Session.GetCurrentUser().Name, userName, StringComparison.OrdinalIgnoreCase))
                {
                    var roles = e.New.Value.GetValueIgnoreCase<string[]>("Roles", null);
                    if (roles != null && !roles.Contains("Administrator", StringComparer.OrdinalIgnoreCase))
                    {
                        throw new ArsException("SelfDepriveAdminRights", SR.DenySelfDepriveAdminRights);
                    }
                    var isApproved = e.New.Value.GetValueIgnoreCase<bool?>("IsApproved");
                    if (isApproved != null && !(bool)isApproved)
                    {
                        throw new ArsException("DisableSelf", SR.DenyDisableSelf);
                    }
                }
            });
            // A data source cannot be deleted while any shared data set holds its id in
            // DataSourceId.
            triggers.BeforeDelete<DataSource>(e =>
            {
                var usedInDataSets = from ds in ArsDocumentCollections.SharedDataSets(e.Session).Scan()
                                     where ds.Value.DataSourceId == e.Old.Id
                                     select ds.Value.Name;
                if (usedInDataSets.Any())
                {
                    throw new ArsException("DataSourceIsUsed", SR.DataSourceIsStillUsed);
                }
            });
            triggers.BeforeInsert<User>(ValidateUser);
            // Refuses self-deletion by name without regard to case. It then deletes the
            // DocumentTags owned by the user's "user$<name>" role, and the user's personal tags
            // that are not a child of another of those personal tags. Child tags are left to the
            // Tag delete trigger, which removes the children of a deleted personal tag.
            triggers.BeforeDelete<User>(e =>
            {
                var userName = e.Old.Value.Value<string>("Name");
                if (string.Equals(e.Session.GetCurrentUser().Name, userName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArsException("DeleteSelf", SR.UserDeleteSelfDenied);
                }

                var userRole = "user$" + userName;
                int[] userRoleIds;
                // The role lookup runs under a local-administrator impersonation that is disposed
                // right after the ids are collected.
                using (var adminSession = e.Session.Impersonate(Users.LocalAdmin))
                {
                    userRoleIds = ArsDocumentCollections.Roles(adminSession)
                        .Find(r => string.Equals(r.Name, userRole, StringComparison.OrdinalIgnoreCase))
                        .Select(r => r.Value.Id).ToArray();
                }

                var docTagCollection = ArsDocumentCollections.DocumentTags(e.Session);
                foreach (var userRoleId in userRoleIds)
                {
                    foreach (var docTag in docTagCollection.Find(dt => dt.UserRoleId == userRoleId))
                    {
                        e.Session.Delete<DocumentTag>(docTag.Id);
                    }
                }
                var childTags = ArsDocumentCollections.Tags(e.Session).Find(t => !t.IsSystem).Where(x => string.Equals(x.CreatedBy, userName, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // For example, with personal tags A (ChildTags [B]) and B, childTagsId is {B}, so
                // only A is deleted directly here.
                var childTagsId = new HashSet<DocumentId>(childTags.Where(y => y.Value.ChildTags != null).SelectMany(x => x.Value.ChildTags));
                var tagsId = childTags.Where(x => !childTagsId.Contains(x.Id))
                    .Select(t => t.Id);
                foreach (var id in tagsId)
                {
                    e.Session.Delete<Tag>(id);
                }
            });
            
            // Removes the deleted role's name from each user's Roles, ignoring case, and saves
            // every user that changed.
            triggers.AfterDelete<Role>(e =>
            {
                var name = e.Old.Value.Value<string>("Name");
                var users = ArsDocumentCollections.Users(e.Session);
                foreach (var user in users.Find(u => u.Roles.Contains(name, StringComparer.OrdinalIgnoreCase)))
                {
                    user.Value.Roles = user.Value.Roles.Where(role => !string.Equals(role, name, StringComparison.InvariantCultureIgnoreCase)).ToArray();
                    e.Session.Update(user.Id, user.Value);
                }
            });
            triggers.BeforeUpdate<Role>(ValidateRole);
            triggers.BeforeInsert<Role>(ValidateRole);
            triggers.BeforeDelete<Resource>(CheckResourceIsNotUsed);
            // No one can delete a report while other reports use it as a subreport or as a master report
            triggers.BeforeDelete<Report>(e =>
            {
                // Finds every report whose SubreportIds contains the report being deleted; a null
                // or empty list counts as no subreports. The owners' names are joined into the
                // error message.
                var ownerReports = ArsDocumentCollections.Reports(e.Session).Scan()
                        .Select(r => new {r, hasMaster = r.Value.SubreportIds.IfNullOrEmpty(Enumerable.Empty<DocumentId>()).Any(i => i == e.Old.Id)})
                        .Where(d => d.hasMaster)
                        .Select(d => d.r)
                        .ToArray();
                if (ownerReports.Any())
                {
                    var subreportName = e.Old.Value.Value<string>("Name");
                    var ownerNames = ownerReports.Select(r => r.Value.Name);
                    throw new ArsException("SubreportIsUsed",
                                           string.Format(SR.SubreportIsStillUsed, subreportName, string.Join(", ", ownerNames)));
                }

                // The master check runs only when the stored IsMaster flag is true. Any report
                // whose MasterReportId equals this id then blocks the delete.
                if (e.Old.Value.Value<bool>("IsMaster"))
                {
                    var reports = ArsDocumentCollections.Reports(e.Session).Where(r => r.MasterReportId == e.Old.Id).ToArray();
                    if (reports.Any())
                    {
                        var reportName = e.Old.Value.Value<string>("Name");
                        var subreportNames = reports.Select(r => r.Name);
                        throw new ArsException("MasterIsUsed", string.Format(SR.MasterIsStillUsed, reportName, string.Join(", ", subreportNames)));
                    }
                }
            });
            // After a report is deleted, its assembly resource is deleted too, but only when no
            // remaining report has the same AssemblyResourceId. The report's schedules are then
            // removed through the controller service.
            triggers.AfterDelete<Report>(e =>
            {
                var assemblyResourceId = e.Old.Value.Value<string>("AssemblyResourceId");
                if (!string.IsNullOrEmpty(assemblyResourceId))
                {
                    var reportsCollection = ArsDocumentCollections.Reports(e.Session);
                    var resourceIsUsed = reportsCollection.Find(r => r.AssemblyResourceId == assemblyResourceId).Any();
                    if (!resourceIsUsed)
                    {
                        e.Session.Delete<Resource>((DocumentId)assemblyResourceId);
                    }
                }

                // Runs whether or not the report had an assembly resource. RemoveReportSchedules
                // does nothing when no controller service is registered.
                RemoveReportSchedules(serviceProvider, (string)e.Old.Id);
            });
            // No one can delete model while report uses it
            triggers.BeforeDelete<Model>(e =>
            {
                // The model id is read from the document's own "Id" property, and reports are
                // matched on ModelId against that value.
                var modelId = e.Old.Value.Value<string>("Id");
                var reports = ArsDocumentCollections.Reports(e.Session);
                var modelCanBeDeleted = !reports.Find(r => r.ModelId == modelId).Any();
                if (!modelCanBeDeleted)
                {
                    throw new ArsException("ModelIsUsed", SR.ModelIsStillUsed);
                }

                // Model draft document also should be deleted
                using (var session = e.Session.Impersonate(Users.LocalAdmin))
                {
                    // Model drafts are matched on the model's own id and deleted under the
                    // local-administrator impersonation.
                    var draftsCollection = ArsDocumentCollections.ModelDrafts(session);
                    var drafts = draftsCollection.Find(d => d.Id == modelId);
                    foreach (var draft in drafts)
                    {
                        session.Delete<ModelDraft>(draft.Id);
                    }
                }
            });
            // A model's "Id" property cannot change on update, so reports and drafts that key on
            // it stay valid.
            triggers.BeforeUpdate<Model>(e =>
            {
                var oldId = e.Old.Value.Value<string>("Id");
                var newId = e.New.Value.Value<string>("Id");
                if (oldId != newId)
                {
                    throw new ArsException("BadRequest", SR.CannotChangeModelId);
                }
            });
            // Runs after a tag is deleted. First it strips the tag's id from every parent's
            // ChildTags and saves the parents as local administrator. Then it deletes children:
            // every child of a personal tag (IsSystem missing or false), but only system children
            // of a system tag. For example, deleting system tag S with children P (personal) and T
            // (system) removes T only.
            triggers.AfterDelete<Tag>(e =>
            {
                var tags = ArsDocumentCollections.Tags(e.Session);
                var tagId = e.Old.Id;
                var parentTags = tags.Find(t => t.ChildTags != null && t.ChildTags.Contains(tagId));
                if (parentTags != null && parentTags.Length > 0)
                {
                    using (var session = e.Session.Impersonate(Users.LocalAdmin))
                    {
                        foreach (var parentTag in parentTags)
                        {
                            parentTag.Value.ChildTags = parentTag.Value.ChildTags.Where(i => i != tagId).ToArray();
                            ArsDocumentCollections.Tags(session).Update(parentTag.Id, parentTag.Value);
                        }
                    }
                }

                var childTags = e.Old.Value["ChildTags"];
                if (childTags != null)
                {
                    var isSystem = e.Old.Value["IsSystem"];
                    // A JSON boolean false prints as "False", which is why a string comparison
                    // identifies a non-system tag here.
                    var isPersonal = isSystem == null || isSystem.ToString() == "False";
                    childTags.ForEach(childTag =>
                    {
                        var childTagId = new DocumentId(childTag.ToString());
                        var child = tags.Get(childTagId);
                        if (child != null && (isPersonal || child.Value.IsSystem))
                        {
                            tags.Remove(childTagId);
                        }
                    });
                }
            });
            // A data set cannot be deleted while any report lists its id in DataSetIds; the report
            // names appear in the error.
            triggers.BeforeDelete<DataSet>(e =>
            {
                var reportsCollection = ArsDocumentCollections.Reports(e.Session);
                var usedInReports =
                    reportsCollection.Scan().Select(r => new {r, hasDataSet = r.Value.DataSetIds.IfNullOrEmpty(Enumerable.Empty<DocumentId>()).Any(i => i == e.Old.Id)})
                                     .Where(d => d.hasDataSet)
                                     .Select(d => d.r)
                                     .ToArray();
                if (usedInReports.Any())
                {
                    var dataSet = e.Old.Value.Value<string>("Name");
                    var reports = usedInReports.Select(r => r.Value.Name);
                    throw new ArsException("DataSetIsUsed", string.Format(SR.DataSetIsUsed, dataSet, string.Join(", ", reports)));
                }
            });
            triggers.BeforeDelete<ScheduleTemplate>(CheckScheduleTemplateIsNotUsed);
            // Outside a root session, a new DocumentTag must carry UserRoleId -1 or the caller's
            // own "user$<name>" role id. Every listed tag must also exist.
            triggers.BeforeInsert<DocumentTag>(e =>
            {
                var docTag = e.New.Value.ToObject<DocumentTag>();
                // The && short-circuits, so GetCurrentUserRoleId, which throws when the caller has
                // no personal role, runs only for a UserRoleId other than -1 outside a root
                // session.
                if (!(e.Session is IRootSession) && docTag.UserRoleId != -1 && docTag.UserRoleId != GetCurrentUserRoleId(e.Session))
                {
                    throw new ArsException("InternalServerError", SR.CannotChangeDocumentTagUser);
                }
                VerifyTags(e.Session, docTag.Tags);
            });
            // A document tag's owner role and document stay fixed after creation; only the tag
            // list may change, and each listed tag must exist.
            triggers.BeforeUpdate<DocumentTag>(e =>
            {
                var oldValue = e.Old.Value.ToObject<DocumentTag>();
                var newValue = e.New.Value.ToObject<DocumentTag>();
                if (oldValue.UserRoleId != newValue.UserRoleId)
                {
                    throw new ArsException("InternalServerError", SR.CannotChangeDocumentTagUser);
                }
                if (oldValue.DocumentId != newValue.DocumentId)
                {
                    throw new ArsException("InternalServerError", SR.CannotChangeDocumentTagDocument);
                }
                VerifyTags(e.Session, newValue.Tags);
            });
            // Besides validation, each role may have only one root tag, with role names compared
            // without case.
            triggers.BeforeInsert<RoleRootTag>(e =>
            {
                var newValue = e.New.Value.ToObject<RoleRootTag>();
                ValidateRoleRootTag(e.Session, newValue);
                if (e.Session.GetCollection<RoleRootTag>().Any(r => string.Equals(r.Role, newValue.Role, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new DuplicateDocumentException(SR.DublicateRoleRootTag);
                }
            });
            triggers.BeforeUpdate<RoleRootTag>(e =>
            {
                var newValue = e.New.Value.ToObject<RoleRootTag>();
                ValidateRoleRootTag(e.Session, newValue);
            });
            // remove the deleted Tag from all DocumentTags that reference it
            triggers.BeforeDelete<Tag>(e =>
            {
                // Entries whose Tags contain the deleted id are rewritten without it. An entry
                // left with no tags is removed rather than saved empty.
                var tagId = e.Old.Id;
                var documentTagCollection = ArsDocumentCollections.DocumentTags(e.Session);
                var toUpdate = documentTagCollection.Find(dt => dt.Tags.Contains(tagId));
                toUpdate.ForEach(dt =>
                {
                    dt.Value.Tags = dt.Value.Tags.Where(t => t != tagId).ToArray();
                    if (dt.Value.Tags.Length > 0)
                    {
                        ArsDocumentCollections.DocumentTags(e.Session).Update(dt.Id, dt.Value);
                    }
                    else
                    {
                        ArsDocumentCollections.DocumentTags(e.Session).Remove(dt.Id);
                    }
                });

            });
            triggers.BeforeDelete<Tag>(CheckTagIsNotRoleRootTag);
            // delete all RoleRootTags of the removed Role
            triggers.AfterDelete<Role>(e =>
            {
                // Role names are compared without case when matching root tags, the same rule used
                // when creating them.
                var oldValue = e.Old.Value.ToObject<Role>();
                var roleRootTags = e.Session.GetCollection<RoleRootTag>();
                roleRootTags.Find(r => string.Equals(r.Role, oldValue.Name, StringComparison.OrdinalIgnoreCase))
                    .ForEach(t => roleRootTags.Remove(t.Id));
            });

            // Data sets are validated by ValidateDataSet on both insert and update.
            triggers.BeforeUpdate<DataSet>(ValidateDataSet);
            triggers.BeforeInsert<DataSet>(ValidateDataSet);
            // After any report update, IsSubreport flags are adjusted for the subreports that were
            // added or removed; see UpdateSubreports.
            triggers.AfterAnyUpdate<Report>(UpdateSubreports);
            // Tags only need a non-blank name. The types below also need a name that is unique
            // within their own collection.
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

            // When the acl of a report is updated, also update the acl of the corresponding document tags
            triggers.BeforeAclUpdate<Report>(UpdateDocumentTagsAcl);

            // A new DocumentTag receives a read-only copy of its report's ACL.
            triggers.AfterInsert<DocumentTag>(e =>
            {
                CreateDocumentTagsAcl(e);
            });

            AuditImpl.UseAuditTriggers(triggers, serviceProvider);
        }

        /// <summary>
        /// Copies the report's ACL onto a new DocumentTag, masking each entry down to the Read bit.
        /// For example, an entry granting Read and Update keeps only Read, while an entry without
        /// Read keeps its role but no operations. Both the read and the replacement run as the
        /// local administrator.
        /// </summary>
        private static void CreateDocumentTagsAcl(TriggerArgs e)
        {
            var newValue = e.New.Value.ToObject<DocumentTag>();
            using (var session = e.Session.Impersonate(Users.LocalAdmin))
            {
                var userCanReadReport = ArsDocumentCollections.Reports(session).RetrieveAcl(newValue.DocumentId)
                    .Select(acl => new AccessControlEntry(acl.Role, acl.Operations & Operations.Read)).ToArray();
                var documentTagsCollection = ArsDocumentCollections.DocumentTags(session);
                documentTagsCollection.ReplaceAcl(e.New.Id, userCanReadReport);
            }
        }

        /// <summary>
        /// Deletes every DocumentTag whose DocumentId equals the deleted document's id. It is
        /// registered for many document types and matches on the id alone. It runs as the local
        /// administrator.
        /// </summary>
        private static void RemoveDocumentTags(TriggerArgs e)
        {
            using (var session = e.Session.Impersonate(Users.LocalAdmin))
            {
                var documentTagCollection = ArsDocumentCollections.DocumentTags(session);
                var dtags = documentTagCollection
                    .Find(dt => dt.DocumentId == e.Old.Id);
                foreach (var dt in dtags)
                {
                    session.Delete<DocumentTag>(dt.Id);
                }
            }
        }

        /// <summary>
        /// Throws DocumentNotFoundException for the first id that has no tag document, in array
        /// order.
        /// </summary>
        private static void VerifyTags(IDocumentSession session, DocumentId[] tags)
        {
            foreach (var documentId in tags)
            {
                if (ArsDocumentCollections.Tags(session).Get(documentId) == null)
                {
                    throw new DocumentNotFoundException("tags", documentId);
                }
            }
        }

        /// <summary>
        /// Finds the caller's personal role by matching "user$" + name without case. First throws
        /// InvalidOperationException when no such role exists.
        /// </summary>
        private static int GetCurrentUserRoleId(IDocumentSession session)
        {
            var userRole = "user$" + session.GetCurrentUser().Name;
            var roles = ArsDocumentCollections.Roles(session.Impersonate(Users.LocalAdmin));
            return roles.First(r => string.Equals(r.Name, userRole, StringComparison.OrdinalIgnoreCase)).Id;
        }

        /// <summary>
        /// When a report's ACL changes, every DocumentTag for that report receives the new ACL
        /// reduced to the Read bit, the same masking CreateDocumentTagsAcl applies.
        /// </summary>
        private static void UpdateDocumentTagsAcl(AclTriggerArgs e)
        {
            using (var session = e.Session.Impersonate(Users.LocalAdmin))
            {
                var documentId = e.New.Id;
                var documentTagsCollection = ArsDocumentCollections.DocumentTags(session);
                var newInfAcl =
                    e.NewAcl.Select(acl => new AccessControlEntry(acl.Role, acl.Operations & Operations.Read)).ToArray();
                // update all DocumentTags corresponding the current Report
                documentTagsCollection.Find(dt => dt.DocumentId == documentId)
                    .ForEach(dt => documentTagsCollection.ReplaceAcl(dt.Id, newInfAcl));
            }
        }

        /// <summary>
        /// Name, Password and Email must be non-empty. Uniqueness of name and email is checked only
        /// on insert or when the value changes beyond letter case. For example, renaming "ann" to
        /// "Ann" skips the name check, because the old and new names compare equal without case.
        /// </summary>
        private static void ValidateUser(TriggerArgs e)
        {
            var name = e.New.Value.Value<string>("Name");
            if (string.IsNullOrEmpty(name))
            {
                throw new ArsException("InvalidUserName", SR.UserNameIsNullOrEmpty);
            }
            var pass = e.New.Value.Value<string>("Password");
            if (string.IsNullOrEmpty(pass))
            {
                throw new ArsException("BadRequest", SR.PasswordIsNullOrEmpty);
            }
            var email = e.New.Value.Value<string>("Email");
            if (string.IsNullOrEmpty(email))
            {
                throw new ArsException("BadRequest", SR.EmailIsNullOrEmpty);
            }
            if (e.Old == null || !string.Equals(e.Old.Value.Value<string>("Name"), name, StringComparison.OrdinalIgnoreCase))
            {
                var users = ArsDocumentCollections.Users(e.Session);
                if (users.Find(u => string.Equals(u.Name, name, StringComparison.InvariantCultureIgnoreCase))
                         .Any())
                {
                    throw new ArsException("DuplicateUserName", SR.UserNameNotUnique);
                }
            }
            if (e.Old == null || !string.Equals(e.Old.Value.Value<string>("Email"), email, StringComparison.OrdinalIgnoreCase))
            {
                var users = ArsDocumentCollections.Users(e.Session);
                if (users.Find(u => string.Equals(u.Email, email, StringComparison.InvariantCultureIgnoreCase)).Any())
                {
                    throw new DuplicateDocumentException(SR.EmailNotUnique);
                }
            }
        }

        /// <summary>
        /// Rejects a root tag for the Administrator role and for any role name that does not exist
        /// (matched without case). The root tag must exist and be a system tag.
        /// </summary>
        private static void ValidateRoleRootTag(IDocumentSession session, RoleRootTag value)
        {
            if (string.Equals(value.Role, "Administrator", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArsException("SetAdminRootTag", SR.CannotSetAdminRootTag);
            }
            if (!ArsDocumentCollections.Roles(session).Any(r => string.Equals(r.Name, value.Role, StringComparison.OrdinalIgnoreCase)))
            {
                throw new DocumentNotFoundException(ArsDocumentCollections.Roles(session).Name, (DocumentId)value.Role);
            }
            var rootTag = ArsDocumentCollections.Tags(session).Get(value.RootTagId);
            if (rootTag == null || !rootTag.Value.IsSystem)
            {
                throw new DocumentNotFoundException(ArsDocumentCollections.Tags(session).Name, value.RootTagId);
            }
        }

        /// <summary>
        /// Registers a non-blank name check on insert and update for T, with no uniqueness rule.
        /// </summary>
        private static void AddNameTrigger<T>(DocumentEngineTriggers triggers)
        {
            triggers.BeforeInsert<T>(CheckDocumentNameIsNotEmpty);
            triggers.BeforeUpdate<T>(CheckDocumentNameIsNotEmpty);
        }

        /// <summary>
        /// Registers the non-blank and unique name check on insert and update for T, scanning T's
        /// collection.
        /// </summary>
        private static void AddUniqueNameTrigger<T>(DocumentEngineTriggers triggers)
        {
            triggers.BeforeInsert<T>((e => CheckDocumentNameIsNotEmptyAndUnique(e, Conventions.GetCollectionName<T>())));
            triggers.BeforeUpdate<T>((e => CheckDocumentNameIsNotEmptyAndUnique(e, Conventions.GetCollectionName<T>())));
        }

        /// <summary>
        /// A null, empty or whitespace-only "Name" is refused.
        /// </summary>
        private static void CheckDocumentNameIsNotEmpty(TriggerArgs e)
        {
            var reportName = e.New.Value.Value<string>("Name");
            if (string.IsNullOrWhiteSpace(reportName))
            {
                throw new ArsException("InvalidDocumentName", SR.DocumentNameIsNullOrEmpty);
            }
        }

        /// <summary>
        /// The name must be non-blank. An update that keeps the exact same name skips the scan.
        /// Otherwise every document in the collection is compared with ordinal, case-sensitive
        /// equality. For example, another document named "Sales" does not block the name "sales",
        /// unlike the case-insensitive rules for users and roles.
        /// </summary>
        private static void CheckDocumentNameIsNotEmptyAndUnique(TriggerArgs e, string collectionName)
        {
            var newName = e.New.Value.Value<string>("Name");
            if (string.IsNullOrWhiteSpace(newName))
            {
                throw new ArsException("InvalidDocumentName", SR.DocumentNameIsNullOrEmpty);
            }

            if (e.Old != null)
            {
                var oldName = e.Old.Value.Value<string>("Name");
                if (oldName == newName)
                {
                    return;
                }
            }

            var collection = e.Session.GetCollection(collectionName);
            var documentExists = collection.Scan().Any(d => string.Equals(d.Value.Value<string>("Name"), newName));
            if (documentExists)
            {
                throw new ArsException("DuplicateDocumentName", SR.DocumentNameIsNotUnique);
            }
        }

        /// <summary>
        /// Only the Invalid and Expired statuses throw; every other status lets the insert proceed.
        /// </summary>
        private static void CheckLicense(IServiceProvider serviceProvider)
        {
            var status = GetLicenseStatus(serviceProvider);
            if (status == LicenseStatus.Invalid)
            {
                throw new ArsException("NoLicense", SR.StorageError_NoLicense).AddLocalizedMessage("StorageError_NoLicense");
            }
            if (status == LicenseStatus.Expired)
            {
                throw new ArsException("LicenseExpired", SR.StorageError_LicenseExpired).AddLocalizedMessage("StorageError_LicenseExpired");
            }
        }

        /// <summary>
        /// When no license manager is registered, the status is Invalid, so inserts by users other
        /// than the local administrator are refused.
        /// </summary>
        private static LicenseStatus GetLicenseStatus(IServiceProvider serviceProvider)
        {
            var licenseManager = serviceProvider.Get<ILicenseManager>();
            if (licenseManager == null)
            {
                return LicenseStatus.Invalid;
            }
            return licenseManager.GetLicenseStatus(SubjectFactory.GetControllerId());
        }

        /// <summary>
        /// Deletes every schedule policy the controller reports for the report, acting under the
        /// local administrator's name. When no controller service is registered, nothing is
        /// removed.
        /// </summary>
        private static void RemoveReportSchedules(IServiceProvider serviceProvider, string reportId)
        {
            var controller = serviceProvider.Get<IControllerService>();
            if (controller == null)
            {
                return;
            }

            var privilegedUser = Users.LocalAdmin.Name;
            var schedules = controller.GetReportSchedules(reportId, privilegedUser);
            foreach (var schedule in schedules)
            {
                controller.DeletePolicy(privilegedUser, schedule.Id);
            }
        }

        /// <summary>
        /// The "Name" property is looked up without regard to case and must be non-empty.
        /// Uniqueness is checked on insert and on renames that change more than letter case.
        /// </summary>
        private static void ValidateRole(TriggerArgs e)
        {
            var newValue = e.New.Value.GetValue("Name", StringComparison.OrdinalIgnoreCase).ToObject<string>();

            // validate if new name is not empty
            if (string.IsNullOrEmpty(newValue))
            {
                throw new ArsException("BadRequest", SR.RoleNameIsNullOrEmpty);
            }

            // validate if role with new name already exists and is not the same as role being modified
            var oldValue = e.Old.IfNotNull(x => x.Value.GetValue("Name", StringComparison.OrdinalIgnoreCase).ToObject<string>());
            if (oldValue == null || !string.Equals(oldValue, newValue, StringComparison.OrdinalIgnoreCase))
            {
                if (ArsDocumentCollections.Roles(e.Session).Find(r =>  string.Equals(r.Name, newValue, StringComparison.OrdinalIgnoreCase)).Any())
                {
                    throw new DuplicateDocumentException(SR.RoleNameNotUnique);
                }
            }

        }

        /// <summary>
        /// Compares the old and new SubreportIds, treating a missing list as empty. Ids that were
        /// dropped are marked as no longer subreports, and ids that were added are marked as
        /// subreports; ids present in both lists are untouched. For example, old [A, B] and new [B,
        /// C] clear the flag on A and set it on C. On insert, Old is null, so every listed id is
        /// set.
        /// </summary>
        private static void UpdateSubreports(TriggerArgs e)
        {
            var oldSubreports = e.Old.IfNotNull(oldDoc => oldDoc.Value.Value<JArray>("SubreportIds"))
                                 .IfNotNull(ids => ids.Select(val => val.ToObject<DocumentId>()).ToArray()) ??
                                new DocumentId[0];
            var newSubreports = e.New.IfNotNull(newDoc => newDoc.Value.Value<JArray>("SubreportIds"))
                                 .IfNotNull(ids => ids.Select(val => val.ToObject<DocumentId>()).ToArray()) ??
                                new DocumentId[0];

            if (oldSubreports.Length > 0)
            {
                UpdateIsSubreportFlag(e.Session, oldSubreports.Except(newSubreports).ToArray(), false);
            }

            if (newSubreports.Length > 0)
            {
                UpdateIsSubreportFlag(e.Session, newSubreports.Except(oldSubreports).ToArray(), true);
            }
        }
    }
}
