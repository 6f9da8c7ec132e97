/*
 * Stores uploaded content into a document collection chosen by name, and registers a read-only
 * route that returns the current user. Upload reads the request body and query options once, then
 * branches on the collection name. Each branch builds metadata for one document type, validates it
 * and stores it through the session. The branches differ in how an existing document with the same
 * name or id is handled. The private helpers supply unique names, model id rewriting, theme
 * namespace repair, validation and cache-policy setup for those branches.
 */
using System;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage.Resources;
using Newtonsoft.Json.Linq;
using System.Xml;
using Owin;
using Microsoft.Owin;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TeslaDb.Common;
using TeslaDb.Server;
using TeslaDb.Linq;
using QuaveRen.Server.Validation;
using QuaveRen.Server.Errors;
using Resource = QuaveRen.Server.Documents.Resource;
using QuaveRen.Server.Validation.Describe;
using Owin.Routing;

namespace QuaveRen.Server.Storage.Rest
{
    internal static partial class RestImpl
    {
        /// <summary>
        /// Returns a DocumentCreatedResponse with the stored id, or, for reports, whatever non-null
        /// result PatchReportLinks produces. Empty names, null content, failed validation,
        /// conflicts without overwrite and unknown collections throw. The body passes through
        /// ToByteArray and DecompressGZip before any branch sees it, so every branch works on the
        /// same byte array.
        /// </summary>
        internal static object Upload(this IDocumentSession session, string collectionName, Stream content, IOwinContext ctx)
        {
            if (string.IsNullOrEmpty(collectionName))
            {
                throw new ArgumentNullException("collectionName");
            }

            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            IReadableStringCollection query = ctx.Request.Query;

            Type type = session.GetDocumentType(collectionName);
            string sourceType = type.Name.ToLowerInvariant();
            // The default is computed before the query is read, so the collection is scanned even
            // when the caller supplies a name. It is the lower-cased type name, made unique by
            // GetUniqueName.
            string documentName = query.Get("name", GetUniqueName(session, collectionName, sourceType));
            string overwrite = query.Get("overwrite", "no");

            // Only "false" and "no", in any case, forbid overwriting, and "no" is the default. Any
            // other value allows it, including "true", "yes", an empty value and "new". For
            // example, overwrite=new gives allowOverwrite true, and the branches that check for
            // "new" then keep the existing document and store a copy.
            bool allowOverwrite =
                !string.Equals(overwrite, "false", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(overwrite, "no", StringComparison.OrdinalIgnoreCase);

            var bytes = content.ToByteArray().DecompressGZip();

            IUser user = ctx.GetCurrentUser();
            string userName = user.Name;
            string description = query.Get("description", string.Empty);
            string comment = query.Get("comment", string.Empty);
            string tagId = query.Get("tagId", string.Empty);
            string docId = null;

            // A report is matched against existing ones by name only. Its stored bytes may be
            // rewritten by link patching after the first Put.
            if (IsCollection<Report>(collectionName))
            {
                var reports = ArsDocumentCollections.Reports(session);

                Report report = DescribeImpl.DescribeReport(bytes);
                report.Name = documentName;
                report.Description = description;

                IDocumentEnvelope<Report> envelope =
                    ArsDocumentCollections
                        .Reports(session)
                        .Find(r => r.Name == documentName)
                        .FirstOrDefault();

                if (envelope != null && !allowOverwrite)
                {
                    throw new ValidationException(
                        ValidationResult.FatalError(
                            string.Format(
                                SR.ReportAlreadyExists,
                                documentName)));
                }

                // With overwrite=new, the existing report stays and the upload gets a free name,
                // e.g. "Sales" becomes "Sales (1)". Clearing the envelope makes Put create a
                // document instead of replacing one.
                if (envelope != null && string.Equals(overwrite, "new", StringComparison.OrdinalIgnoreCase))
                {
                    report.Name = GetUniqueName(session, collectionName, report.Name);
                    envelope = null;
                }

                if (!string.IsNullOrEmpty(tagId))
                {
                    // A supplied tagId replaces any tags that DescribeReport produced with this
                    // single tag.
                    report.Tags = new [] { (DocumentId)tagId };
                }

                Validate(ctx, report, bytes, session);

                // nopatchref=true selects PatchAction.NoSubstitutions for PatchReportLinks,
                // otherwise PatchAction.Normal is used.
                bool noPatchRef = query.Get("nopatchref", false);

                PatchAction patchAction = noPatchRef ? PatchAction.NoSubstitutions : PatchAction.Normal;

                // The report is stored before patching because PatchReportLinks needs its id. If
                // patching returns a result, or throws, the stored document is removed again, so
                // only a fully patched report stays in the collection.
                docId = reports.Put(report, envelope, bytes, comment);

                string[] subIds;

                try
                {
                    var patch = ReportPatchImpl.PatchReportLinks(reports, docId, report.Type, patchAction, ref bytes, out subIds);

                    if (patch != null)
                    {
                        reports.Remove((DocumentId)docId);

                        return patch;
                    }
                }
                catch (Exception)
                {
                    reports.Remove((DocumentId)docId);
                    throw;
                }

                // subIds is set by the out parameter of the successful PatchReportLinks call
                // above.
                report.SubreportIds = subIds.Select(s => (DocumentId)s).ToArray();

                // bytes went into PatchReportLinks by ref and may now hold patched content, so the
                // document body is written again together with the subreport ids.
                reports.Update((DocumentId)docId, report, stream => stream.Write(bytes, 0, bytes.Length), comment);

                // Of all the branches, only this one calls ApplyChanges itself.
                session.ApplyChanges();

                // The cache policy is created only after the changes are applied, so it refers to
                // a committed report id.
                SetCachePolicy(ctx, docId, userName);

                // Only new reports are audited. An overwritten report has a non-null envelope and
                // gets no audit entry here.
                if (envelope == null)
                {
                    AuditImpl.OnUpload<Report>(ctx, session, (DocumentId)docId);
                }
            }
            else if (IsCollection<Model>(collectionName))
            {
                Model model = DescribeImpl.DescribeDataModel(bytes);
                model.Name = documentName;
                model.Description = description;

                // Models are matched both by the id inside the uploaded content and by the
                // requested name. Either match counts as a conflict.
                IDocumentEnvelope<Model> idEnvelope =
                    ArsDocumentCollections
                        .Models(session)
                        .Find(m => m.Id == model.Id)
                        .FirstOrDefault();

                IDocumentEnvelope<Model> nameEnvelope =
                    ArsDocumentCollections
                        .Models(session)
                        .Find(m => m.Name == documentName)
                        .FirstOrDefault();

                if (idEnvelope != null || nameEnvelope != null)
                {
                    if (!allowOverwrite)
                    {
                        throw new ValidationException(
                            ValidationResult.FatalError(
                                string.Format(
                                    SR.ModelAlreadyExists,
                                    documentName)));
                    }
                }

                if (idEnvelope != null || nameEnvelope != null)
                {
                    // With overwrite=new, each kind of match is resolved on its own. An id clash
                    // gets a fresh GUID, and a name clash gets a unique name. When both envelopes
                    // are cleared, Put creates a new model.
                    if (string.Equals(overwrite, "new", StringComparison.OrdinalIgnoreCase))
                    {
                        if (idEnvelope != null)
                        {
                            // Keeping model with same id but generating new instead one.

                            model.Id = Guid.NewGuid().ToString();

                            // The new id is also written into the XML, so the stored bytes agree
                            // with model.Id.
                            bytes = SetModelId(bytes, model.Id);

                            idEnvelope = null;
                        }

                        if (nameEnvelope != null)
                        {
                            model.Name = GetUniqueName(session, collectionName, model.Name);

                            nameEnvelope = null;
                        }
                    }
                }

                // Validation runs after any id rewrite, so it sees the bytes that will be stored,
                // except for the connection string patch below.
                Validate(ctx, model, bytes, session);

                string connectionString = query.Get("connectionstring");

                // The connection string patch is applied after validation, so the validated bytes
                // and the stored bytes can differ.
                if (!string.IsNullOrWhiteSpace(connectionString))
                {
                    // apply patching to the model if connection string is defined

                    bytes = ModelPatcher.Patch(new MemoryStream(bytes), null, connectionString).ToArray();
                }

                // With a plain overwrite, the id match wins over the name match. A model found by
                // both is replaced through its id envelope.
                IDocumentEnvelope<Model> existingModel = idEnvelope ?? nameEnvelope;
                docId = ArsDocumentCollections.Models(session).Put(model, existingModel, bytes, comment);

                // New models are audited as uploads and replaced ones as overwrites, using the id
                // of the model that was replaced.
                if (existingModel == null)
                {
                    AuditImpl.OnUpload<Model>(ctx, session, (DocumentId)docId);
                }
                else
                {
                    AuditImpl.OnOverwrite<Model>(ctx, session, existingModel.Id);
                }
            }
            else if (IsCollection<ModelDraft>(collectionName))
            {
                // Drafts are always added as new documents, with no name or id conflict check.
                // Each draft records the model id from the content and the uploading user.
                var model = DescribeImpl.DescribeDataModel(bytes);

                Validate(ctx, model, bytes, session);

                var draft = new ModelDraft
                {
                    Id = model.Id,
                    Name = documentName,
                    Description = description,
                    User = userName
                };

                docId = (string)ArsDocumentCollections.ModelDrafts(session).Add(draft, stream => stream.Write(bytes, 0, bytes.Length), comment);
            }
            else if (IsCollection<Theme>(collectionName))
            {
                // The theme is validated as an empty Theme with the namespace-fixed bytes, before
                // DescribeTheme fills in its properties.
                var theme = new Theme();

                bytes = FixThemeNamespace(bytes);

                Validate(ctx, theme, bytes, session);

                theme = DescribeImpl.DescribeTheme(bytes);
                theme.Name = documentName;
                theme.Description = description;

                IDocumentEnvelope<Theme> themeEnvelope =
                    ArsDocumentCollections
                        .Themes(session)
                        .Find(t => t.Name == documentName)
                        .FirstOrDefault();

                if (themeEnvelope != null && !allowOverwrite)
                {
                    throw new ValidationException(
                        ValidationResult.FatalError(
                            string.Format(
                                SR.ThemeAlreadyExists,
                                documentName)));
                }

                if (themeEnvelope != null && string.Equals(overwrite, "new", StringComparison.OrdinalIgnoreCase))
                {
                    theme.Name = GetUniqueName(session, collectionName, theme.Name);
                    themeEnvelope = null;
                }

                // The "default" query flag is read only when a new theme is created, so
                // overwriting keeps whatever IsDefault DescribeTheme returned.
                if (themeEnvelope == null)
                {
                    theme.IsDefault = query.Get("default", false);
                }

                docId = ArsDocumentCollections.Themes(session).Put(theme, themeEnvelope, bytes, comment);
            }
            else if (IsCollection<ReportStyle>(collectionName))
            {
                // Styles are not described from their content. The stored metadata holds only the
                // name and description.
                var style = new ReportStyle();

                Validate(ctx, style, bytes, session);

                style.Name = documentName;
                style.Description = description;

                IDocumentEnvelope<ReportStyle> styleEnvelope =
                    ArsDocumentCollections
                        .Styles(session)
                        .Find(t => t.Name == documentName)
                        .FirstOrDefault();

                // There is no "new" handling for styles, so overwrite=new replaces an existing
                // style of the same name.
                if (styleEnvelope != null && !allowOverwrite)
                {
                    throw new ValidationException(
                        ValidationResult.FatalError(
                            string.Format(
                                SR.StyleAlreadyExists,
                                documentName)));
                }

                docId = ArsDocumentCollections.Styles(session).Put(style, styleEnvelope, bytes, comment);
            }
            else if (IsCollection<SharedPolicyTemplate>(collectionName))
            {
                var document = new SharedPolicyTemplate
                {
                    Name = documentName,
                    Description = description,
                };

                Validate(ctx, document, bytes, session);

                // Shared policy templates and resources are always added, so equal names can
                // coexist.
                docId = (string)ArsDocumentCollections.SharedPolicyTemplates(session).Add(document, stream => stream.Write(bytes, 0, bytes.Length), comment);
            }
            else if (IsCollection<Resource>(collectionName))
            {
                var document = new Resource
                {
                    Name = documentName,
                    Description = description,
                    MimeType = ctx.Request.ContentType,
                };

                Validate(ctx, document, bytes, session);

                docId = (string)ArsDocumentCollections.Resources(session).Add(document, stream => stream.Write(bytes, 0, bytes.Length), comment);
            }
            else if (IsCollection<TemporaryDocument>(collectionName))
            {
                IDocumentCollection<TemporaryDocument> documents = ArsDocumentCollections.TemporaryDocuments(session);

                // Temporary documents skip validation and ignore the name, description and tag
                // options.
                var temporaryDocument = new TemporaryDocument { };

                docId = (string)documents.Add(temporaryDocument, stream => stream.Write(bytes, 0, bytes.Length), comment);
            }
            else
            {
                throw new NotSupportedException(
                    string.Format(
                        "Unsupported collection type '{0}'", collectionName));
            }

            // Uploads by an admin are shared through session.Share, except for reports, models and
            // drafts.
            if (user.IsAdmin() &&
                !IsCollection<Report>(collectionName) &&
                !IsCollection<Model>(collectionName) &&
                !IsCollection<ModelDraft>(collectionName))
            {
                session.Share(collectionName, (DocumentId)docId);
            }

            return new DocumentCreatedResponse<string>(docId);
        }

        /// <summary>
        /// Returns a copy of <paramref name="modelBytes"/> - xml content of a data model - with the ID of this model set to <paramref name="newId"/>
        /// </summary>
        private static byte[] SetModelId(byte[] modelBytes, string newId)
        {
            // The root element must carry an ID attribute. Otherwise the indexer returns null and
            // the assignment throws NullReferenceException. XmlResolver is null, so no external
            // DTDs or entities are resolved while loading. The id is stored with a "G" prefix,
            // e.g. newId "abc" gives ID="Gabc".
            using (var outputMs = new MemoryStream())
            {
                using (var ms = new MemoryStream(modelBytes))
                {
                    var xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(ms);
                    if (xmlDoc.DocumentElement != null)
                    {
                        XmlAttribute attrId = xmlDoc.DocumentElement.Attributes["ID"];
                        attrId.Value = $"G{newId}";
                    }
                    xmlDoc.Save(outputMs);

                    return outputMs.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads every document in the collection once, then compares names case-insensitively.
        /// Documents without a Name give null and never match. If "Report" and "report (1)" exist,
        /// the candidates are tried in order and "Report (2)" is returned. The loop ends because
        /// the snapshot is finite and each candidate is new.
        /// </summary>
        private static string GetUniqueName(this IDocumentSession session, string collectionName, string name)
        {
            JObject[] docs = session.GetCollection(collectionName).Scan().Select(d => d.Value).ToArray();
            bool nameAvailable =
                docs.All(d => !string.Equals(GetName(d), name, StringComparison.InvariantCultureIgnoreCase));

            if (nameAvailable)
            {
                return name;
            }

            int n = 1;

            while (true)
            {
                string newName = string.Format("{0} ({1})", name, n++);
                bool newNameAvailable =
                    docs.All(d => !string.Equals(GetName(d), newName, StringComparison.InvariantCultureIgnoreCase));

                if (newNameAvailable)
                {
                    return newName;
                }
            }
        }

        private static string GetName(JObject doc)
        {
            return doc.Value<string>("Name");
        }

        /// <summary>
        /// Compares the requested name with the conventional collection name for T, ignoring case.
        /// </summary>
        private static bool IsCollection<T>(string name)
        {
            return
                string.Equals(name, Conventions.GetCollectionName<T>(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing when no IControllerService can be found for the context.
        /// </summary>
        private static void SetCachePolicy(IOwinContext ctx, string reportId, string userName)
        {
            string authToken = ctx.GetAuthToken();

            var controllerService = LookupService<IControllerService>(ctx);

            if (controllerService == null)
            {
                return;
            }

            controllerService.CreateCachePolicy(authToken, reportId, userName);
        }

        private static void Validate(IOwinContext ctx, Document document, byte[] content, IDocumentSession session)
        {
            // The novalidation flag is honored only for admins. For other users it is ignored and
            // validation runs.
            bool disableValidation = ctx.Request.Query.Get("novalidation", false) && ctx.GetCurrentUser().IsAdmin();

            if (disableValidation)
            {
                return;
            }

            ISecurityProvider securityProvider = LookupService<ISecurityProvider>(ctx);

            // The user context is passed as a delegate, so GetUserContext is called only if
            // ValidateImpl asks for it. When there is no security provider, the delegate returns
            // null.
            var result = ValidateImpl.Validate(document, content, session, () => securityProvider == null ? null : securityProvider.GetUserContext(ctx.GetAuthToken()));

            // Only fatal errors stop the upload. Warnings in the result are dropped.
            if (result.HasFatalErrors)
            {
                throw new ValidationException(result);
            }
        }

        /// <summary>
        /// Moves every element that has no namespace, and its unqualified attributes, into
        /// ThemeNamespace. For example, &lt;Theme Name="x"&gt; becomes {ThemeNamespace}Theme with a
        /// {ThemeNamespace}Name attribute. The input is returned unchanged when the root already
        /// declares that namespace, when there is no root, or when anything throws, including an
        /// XML parse failure.
        /// </summary>
        private static byte[] FixThemeNamespace(byte[] data)
        {
            try
            {
                XDocument doc;

                using (var ms = new MemoryStream(data))
                using (var sr = new StreamReader(ms))
                {
                    doc = XDocument.Load(sr);

                    if (doc.Root == null)
                    {
                        return data;
                    }

                    bool containsTheme =
                        doc.Root.Attributes().Any(
                            x =>
                            x.IsNamespaceDeclaration &&
                            x.Value == ThemeNamespace);

                    if (containsTheme)
                    {
                        return data;
                    }

                    XNamespace ns = ThemeNamespace;

                    foreach (XElement el in doc.Root.DescendantsAndSelf()
                                                   .Where(element => string.IsNullOrEmpty(element.Name.NamespaceName)))
                    {
                        el.Name = ns.GetName(el.Name.LocalName);

                        XAttribute[] attrs =
                            el.Attributes()
                              .Where(x => string.IsNullOrEmpty(x.Name.NamespaceName)).ToArray();

                        // Attributes cannot be renamed in LINQ to XML. They are removed and added
                        // again under the namespace, so they move after any attributes that were
                        // already qualified.
                        attrs.Remove();

                        foreach (XAttribute attr in attrs)
                        {
                            el.Add(new XAttribute(ns.GetName(attr.Name.LocalName), attr.Value));
                        }
                    }

                    using (var ms2 = new MemoryStream())
                    using (var sw = new StreamWriter(ms2))
                    {
                        doc.Save(sw);

                        // The writer is flushed before ToArray, so its buffered text is in the
                        // stream when the bytes are copied.
                        sw.Flush();
                        ms2.Flush();

                        return ms2.ToArray();
                    }
                }
            }
            catch
            {
                return data;
            }
        }

        /// <summary>
        /// Registers a GET route that writes the current user's serialized form with the JSON
        /// content type and status 200.
        /// </summary>
        public static IAppBuilder UseUsersApi(this IAppBuilder app)
        {
            app.Get(
                "docs/users/current/info",
                async ctx =>
                {
                    IUser user = ctx.GetCurrentUser();
                    byte[] content = await user.Serialize();
                    await ctx.WriteBytesAsync(content, RestConstants.ApplicationJson, 200);
                });

            return app;
        }
    }
}
