/*
 * Bridges the document store and the report services' description contracts: listing, describing,
 * uploading, downloading and encoding stored items chosen by StorageType. The listing and
 * describing entry points build a Describer for their session. The Describer scans the model and
 * report collections at most once and fills the fields common to every description through Fill.
 * Version types share their document's collection and are named by VersionId. The Assembly type is
 * a Resource under AssemblyMimeType, set on upload and used to filter the list. Missing documents
 * raise DocumentNotFoundException through Require.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensibility;
using QuaveRen.Server.ReportServices.Contracts;
using QuaveRen.Server.ReportServices.Contracts.Descriptions;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Security;
using QuaveRen.Server.Storage;
using TeslaDb.Common;

namespace QuaveRen.Server.ReportServices.Utilities
{
    /// <summary>
    /// Reads the documents of the store as the description contracts of the report services and
    /// writes changed report descriptions back.
    /// </summary>
    internal static class StorageDescriptionExtensions
    {
        /// <summary>The MIME type under which assemblies of code-based reports are kept as resources.</summary>
        internal const string AssemblyMimeType = "application/x-microsoft.net.object.binary";

        /// <summary>Every document of the type the user may read. Versions need a report or model id and are not listed here.</summary>
        public static ItemDescription[] GetList(this IDocumentSession session, StorageType type)
        {
            // One Describer serves the whole call, so any model or report scan it makes is shared
            // by every item of this list.
            var describer = new Describer(session);
            switch (type)
            {
                case StorageType.Smdl:
                    return List<Model>(session, describer.Describe);
                case StorageType.ModelDraft:
                    return List<ModelDraft>(session, describer.Describe);
                case StorageType.Report:
                    return List<Report>(session, describer.Describe);
                case StorageType.Theme:
                    return List<Theme>(session, describer.Describe);
                case StorageType.Style:
                    return List<ReportStyle>(session, describer.Describe);
                case StorageType.Resource:
                    return List<Resource>(session, describer.Describe);
                case StorageType.Assembly:
                    // Assemblies are the resources whose MIME type is AssemblyMimeType. The
                    // Resource case above has no such filter, so it lists assembly resources as
                    // well.
                    return List<Resource>(session, describer.DescribeAssembly, x => x.Value.MimeType == AssemblyMimeType);
                case StorageType.UploadedFile:
                    return List<TemporaryDocument>(session, describer.Describe);
                case StorageType.SharedPolicyTemplate:
                    return List<SharedPolicyTemplate>(session, describer.Describe);
                // ReportVersion, ModelVersion and any other type end here.
                default:
                    throw new NotSupportedException(string.Format("The list of {0} items needs the id of their document.", type));
            }
        }

        /// <summary>The description of one document; DocumentNotFoundException when there is none.</summary>
        public static ItemDescription GetDescription(this IDocumentSession session, StorageType type, string id)
        {
            // Every case reads the document through Require, so a missing id throws before any
            // description is built.
            var describer = new Describer(session);
            switch (type)
            {
                case StorageType.Smdl:
                    return describer.Describe(Require<Model>(session, id));
                case StorageType.ModelDraft:
                    return describer.Describe(Require<ModelDraft>(session, id));
                case StorageType.Report:
                    return describer.Describe(Require<Report>(session, id));
                case StorageType.Theme:
                    return describer.Describe(Require<Theme>(session, id));
                case StorageType.Style:
                    return describer.Describe(Require<ReportStyle>(session, id));
                case StorageType.Resource:
                    return describer.Describe(Require<Resource>(session, id));
                case StorageType.Assembly:
                    return describer.DescribeAssembly(Require<Resource>(session, id));
                case StorageType.UploadedFile:
                    return describer.Describe(Require<TemporaryDocument>(session, id));
                case StorageType.SharedPolicyTemplate:
                    return describer.Describe(Require<SharedPolicyTemplate>(session, id));
                // For the version types the document is read by its id and described as a version,
                // so the returned Id takes the versioned form built by VersionId.
                case StorageType.ReportVersion:
                    return describer.DescribeVersion(Require<Report>(session, id));
                case StorageType.ModelVersion:
                    return describer.DescribeVersion(Require<Model>(session, id));
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
        }

        /// <summary>The stored versions of a report (ReportVersionDescription) or a model (SemanticModelVersionDescription), oldest first.</summary>
        public static IEnumerable<T> GetRevisions<T>(this IDocumentSession session, string id) where T : ItemDescription
        {
            // T picks the collection. Cast succeeds because the matching DescribeVersion overload
            // builds the description type that T names. ToArray reads all revisions before
            // returning.
            var describer = new Describer(session);
            if (typeof(T) == typeof(ReportVersionDescription))
                return session.GetCollection<Report>().GetRevisions(id).Select(describer.DescribeVersion).Cast<T>().ToArray();
            if (typeof(T) == typeof(SemanticModelVersionDescription))
                return session.GetCollection<Model>().GetRevisions(id).Select(describer.DescribeVersion).Cast<T>().ToArray();
            // Any other T, including ItemDescription itself, is rejected.
            throw new NotSupportedException(string.Format("{0} has no revisions.", typeof(T).Name));
        }

        /// <summary>Writes the name and description text of a report description to its report.</summary>
        public static void SetDescription(this IDocumentSession session, ItemDescription description)
        {
            // Only ReportDescription input is accepted. A missing report throws
            // DocumentNotFoundException from Require.
            var reportDescription = description as ReportDescription;
            if (reportDescription == null)
                throw new NotSupportedException("Only report descriptions can be changed.");

            var report = Require<Report>(session, reportDescription.Id);
            // Only Name and Description are taken from the contract; every other field of the
            // stored value is written back unchanged.
            var value = report.Value;
            value.Name = reportDescription.Name;
            value.Description = reportDescription.Description;
            // The update is keyed by the envelope's id, not by the contract's string.
            session.GetCollection<Report>().Update(report.Id, value);
        }

        /// <summary>
        /// Uploads the content as a new document of the type (empty id) or as a new version of the
        /// document with the id; the store validates and describes it. Returns its description.
        /// </summary>
        public static ItemDescription Upload(this IRestStorageClient client, IDocumentSession session, StorageType type,
            string id, byte[] content, UploadOptions options)
        {
            // A null or empty id gives DocumentId.Null; any other id is converted to a DocumentId.
            DocumentId documentId = string.IsNullOrEmpty(id) ? DocumentId.Null : (DocumentId)id;
            // A null content makes the MemoryStream constructor throw ArgumentNullException.
            var data = new MemoryStream(content);
            switch (type)
            {
                case StorageType.Smdl:
                    // After each upload the description is read back from the session by the id
                    // the store returns, so the result is what GetDescription gives for that id.
                    return session.GetDescription(type, (string)client.Upload<Model>(documentId, data, options).Id);
                case StorageType.ModelDraft:
                    return session.GetDescription(type, (string)client.Upload<ModelDraft>(documentId, data, options).Id);
                case StorageType.Report:
                    return session.GetDescription(type, (string)client.Upload<Report>(documentId, data, options).Id);
                case StorageType.Theme:
                    return session.GetDescription(type, (string)client.Upload<Theme>(documentId, data, options).Id);
                case StorageType.Style:
                    return session.GetDescription(type, (string)client.Upload<ReportStyle>(documentId, data, options).Id);
                case StorageType.Resource:
                    return session.GetDescription(type, (string)client.Upload<Resource>(documentId, data, options).Id);
                case StorageType.Assembly:
                    // The caller's options object is changed here. This MIME type is what lets
                    // GetList find the resource again as an assembly.
                    options.MimeType = AssemblyMimeType;
                    return session.GetDescription(type, (string)client.Upload<Resource>(documentId, data, options).Id);
                case StorageType.SharedPolicyTemplate:
                    return session.GetDescription(type, (string)client.Upload<SharedPolicyTemplate>(documentId, data, options).Id);
                // UploadedFile and the version types cannot be uploaded.
                default:
                    throw new NotSupportedException(string.Format("Items of type {0} cannot be uploaded.", type));
            }
        }

        /// <summary>The content of the item as a user downloads it; a version id ("id.3") names one version.</summary>
        public static byte[] Download(this IRestStorageClient client, StorageType type, string id)
        {
            // Version types read from their document's collection, the id itself naming the
            // version, and Assembly reads as a Resource. Each stream goes through Read.
            switch (type)
            {
                case StorageType.Smdl:
                case StorageType.ModelVersion:
                    return Read(client.Download<Model>(id, null));
                case StorageType.ModelDraft:
                    return Read(client.Download<ModelDraft>(id, null));
                case StorageType.Report:
                case StorageType.ReportVersion:
                    return Read(client.Download<Report>(id, null));
                case StorageType.Theme:
                    return Read(client.Download<Theme>(id, null));
                case StorageType.Style:
                    return Read(client.Download<ReportStyle>(id, null));
                case StorageType.Resource:
                case StorageType.Assembly:
                    return Read(client.Download<Resource>(id, null));
                case StorageType.UploadedFile:
                    return Read(client.Download<TemporaryDocument>(id, null));
                case StorageType.SharedPolicyTemplate:
                    return Read(client.Download<SharedPolicyTemplate>(id, null));
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
        }

        /// <summary>Resources, assemblies and uploaded files travel as base64 text, the XML documents as plain text.</summary>
        public static bool IsBinary(this StorageType type) =>
            type == StorageType.Resource || type == StorageType.Assembly || type == StorageType.UploadedFile;

        /// <summary>
        /// For example, the bytes 72 and 105 give "SGk=" for a binary type and "Hi" for any other.
        /// A null content makes either conversion throw.
        /// </summary>
        public static string EncodeContent(this StorageType type, byte[] content) =>
            type.IsBinary() ? Convert.ToBase64String(content) : System.Text.Encoding.UTF8.GetString(content);

        /// <summary>
        /// A null string is read as empty and gives an empty array. Binary data that is not valid
        /// base64 makes Convert.FromBase64String throw FormatException.
        /// </summary>
        public static byte[] DecodeContent(this StorageType type, string data) =>
            type.IsBinary() ? Convert.FromBase64String(data ?? string.Empty) : System.Text.Encoding.UTF8.GetBytes(data ?? string.Empty);

        private static byte[] Read(Stream stream)
        {
            // The stream is disposed even when reading it or DecompressGZip throws.
            using (stream)
                return stream.ToByteArray().DecompressGZip();
        }

        /// <summary>The name of the collection that keeps items of the type.</summary>
        public static string GetCollectionName(this StorageType type)
        {
            // Matches Download: versions map to their document's collection and assemblies to the
            // resource collection, and other types throw.
            switch (type)
            {
                case StorageType.Smdl:
                case StorageType.ModelVersion:
                    return Conventions.GetCollectionName<Model>();
                case StorageType.ModelDraft:
                    return Conventions.GetCollectionName<ModelDraft>();
                case StorageType.Report:
                case StorageType.ReportVersion:
                    return Conventions.GetCollectionName<Report>();
                case StorageType.Theme:
                    return Conventions.GetCollectionName<Theme>();
                case StorageType.Style:
                    return Conventions.GetCollectionName<ReportStyle>();
                case StorageType.Resource:
                case StorageType.Assembly:
                    return Conventions.GetCollectionName<Resource>();
                case StorageType.UploadedFile:
                    return Conventions.GetCollectionName<TemporaryDocument>();
                case StorageType.SharedPolicyTemplate:
                    return Conventions.GetCollectionName<SharedPolicyTemplate>();
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
        }

        private static ItemDescription[] List<T>(IDocumentSession session, Func<IDocumentEnvelope<T>, ItemDescription> describe,
            Func<IDocumentEnvelope<T>, bool> predicate = null)
        {
            // A null predicate keeps every document. The whole collection is scanned and described
            // before returning.
            return session.GetCollection<T>().Scan().Where(predicate ?? (x => true)).Select(describe).ToArray();
        }

        private static IDocumentEnvelope<T> Require<T>(IDocumentSession session, string id)
        {
            // Get returning null means there is no such document; the exception names the
            // collection and the id.
            var envelope = session.Get<T>(id);
            if (envelope == null)
                throw new DocumentNotFoundException(Conventions.GetCollectionName<T>(), id);
            return envelope;
        }

        /// <summary>Describes the documents of one session; the models and reports a description refers to are read once.</summary>
        private sealed class Describer
        {
            private readonly IDocumentSession _session;
            /// <summary>
            /// Models and Reports fill these on first use and keep them, so one Describer scans
            /// each collection at most once. Each public method builds its own Describer, so no
            /// Describer outlives its call.
            /// </summary>
            private IDocumentEnvelope<Model>[] _models;
            private IDocumentEnvelope<Report>[] _reports;

            public Describer(IDocumentSession session)
            {
                _session = session;
            }

            private IDocumentEnvelope<Model>[] Models => _models ?? (_models = _session.GetCollection<Model>().Scan().ToArray());

            private IDocumentEnvelope<Report>[] Reports => _reports ?? (_reports = _session.GetCollection<Report>().Scan().ToArray());

            public ItemDescription Describe(IDocumentEnvelope<Report> envelope)
            {
                var value = envelope.Value;
                // Without a ModelId there is no model; otherwise the first scanned model whose
                // value Id matches, ignoring case, is taken. IsBroken is true only when a ModelId
                // is set but no model matches. For example, ModelId "M1" against models "m1" and
                // "m2" matches "m1" and is not broken.
                var model = string.IsNullOrEmpty(value.ModelId) ? null
                    : Models.FirstOrDefault(x => string.Equals(x.Value.Id, value.ModelId, StringComparison.OrdinalIgnoreCase));
                // A null ModelVersion becomes 0, and ModelPermissions is 0 when there is no model.
                return Fill(new ReportDescription
                {
                    Version = envelope.Version,
                    ReportType = value.Type,
                    Description = value.Description,
                    LastChangeComment = envelope.Comment,
                    ModelId = value.ModelId,
                    ModelName = model == null ? null : model.Value.Name,
                    ModelVersion = value.ModelVersion ?? 0,
                    ModelPermissions = model == null ? (byte)0 : (byte)model.EffectiveOps.ToPermissions(),
                    IsBroken = !string.IsNullOrEmpty(value.ModelId) && model == null,
                    IsParametrized = value.IsParametrized,
                    ThemeId = (string)value.ThemeId,
                    MasterReportIds = Ids(value.MasterReportId),
                    SubreportIds = Ids(value.SubreportIds),
                    AssemblyResourceId = value.AssemblyResourceId,
                    ClassName = value.ClassName
                }, envelope, value);
            }

            public ItemDescription DescribeVersion(IDocumentEnvelope<Report> envelope)
            {
                var value = envelope.Value;
                // ReportId keeps the plain document id, while Id is replaced below.
                var description = Fill(new ReportVersionDescription
                {
                    ReportId = (string)envelope.Id,
                    Version = envelope.Version,
                    ReportType = value.Type,
                    Comment = envelope.Comment,
                    ModelId = value.ModelId,
                    ModelVersion = value.ModelVersion ?? 0,
                    IsParametrized = value.IsParametrized,
                    ThemeId = (string)value.ThemeId,
                    MasterReportIds = Ids(value.MasterReportId),
                    SubreportIds = Ids(value.SubreportIds),
                    AssemblyResourceId = value.AssemblyResourceId
                }, envelope, value);
                // This must follow Fill, which sets Id to the document id. For id "r7" at version
                // 12 the Id becomes "r7.12".
                description.Id = VersionId(envelope);
                return description;
            }

            public ItemDescription Describe(IDocumentEnvelope<Model> envelope)
            {
                var value = envelope.Value;
                // ReportCount counts the scanned reports whose ModelId equals this model's value
                // Id, ignoring case. A null comment becomes an empty string.
                return Fill(new SemanticModelDescription
                {
                    Version = envelope.Version,
                    Description = value.Description,
                    CurrentComment = envelope.Comment ?? string.Empty,
                    ReportCount = Reports.Count(x => string.Equals(x.Value.ModelId, value.Id, StringComparison.OrdinalIgnoreCase))
                }, envelope, value);
            }

            public ItemDescription DescribeVersion(IDocumentEnvelope<Model> envelope)
            {
                var description = Fill(new SemanticModelVersionDescription
                {
                    Version = envelope.Version,
                    Comment = envelope.Comment ?? string.Empty
                }, envelope, envelope.Value);
                // As for reports, Id is replaced after Fill with the versioned form.
                description.Id = VersionId(envelope);
                return description;
            }

            public ItemDescription Describe(IDocumentEnvelope<ModelDraft> envelope) =>
                Fill(new SemanticModelDraftDescription { User = envelope.Value.User }, envelope, envelope.Value);

            public ItemDescription Describe(IDocumentEnvelope<Theme> envelope) =>
                Fill(new ThemeDescription(), envelope, envelope.Value);

            public ItemDescription Describe(IDocumentEnvelope<ReportStyle> envelope) =>
                Fill(new StyleDescription(), envelope, envelope.Value);

            /// <summary>
            /// Resources and assemblies share the Resource document; only the resource description
            /// carries the MIME type.
            /// </summary>
            public ItemDescription Describe(IDocumentEnvelope<Resource> envelope) =>
                Fill(new ResourceDescription { MIMEType = envelope.Value.MimeType }, envelope, envelope.Value);

            public ItemDescription DescribeAssembly(IDocumentEnvelope<Resource> envelope) =>
                Fill(new AssemblyDescription(), envelope, envelope.Value);

            public ItemDescription Describe(IDocumentEnvelope<TemporaryDocument> envelope)
            {
                var value = envelope.Value;
                return Fill(new TemporaryItemDescription
                {
                    PrimaryId = value.PrimaryId,
                    User = value.User,
                    MIMEType = value.MimeType,
                    ExpirationDate = value.ExpirationDate
                }, envelope, value);
            }

            public ItemDescription Describe(IDocumentEnvelope<SharedPolicyTemplate> envelope) =>
                Fill(new SharedPolicyTemplateDescription
                {
                    DescriptionText = envelope.Value.Description,
                    ScheduleCount = envelope.Value.ScheduleCount
                }, envelope, envelope.Value);

            /// <summary>
            /// Sets the fields common to every description from the envelope's info and the
            /// document value. It returns the same instance, typed as T, so callers can set more,
            /// as DescribeVersion does with Id.
            /// </summary>
            private static T Fill<T>(T description, IDocumentInfo info, Document value) where T : ItemDescription
            {
                description.Id = (string)info.Id;
                description.Name = value.Name;
                description.CreationDate = info.Created;
                description.CreatedBy = info.CreatedBy;
                description.ModifiedDate = info.Modified;
                description.ModifiedBy = info.ModifiedBy;
                // Permissions come from the envelope's effective operations, narrowed to a byte.
                description.Permissions = (byte)info.EffectiveOps.ToPermissions();
                return description;
            }

            /// <summary>The id of one version: the document id, a dot, the version ("5a1f.3").</summary>
            private static string VersionId(IDocumentInfo info) => (string)info.Id + "." + info.Version;

            /// <summary>
            /// Null arrays, null entries and null ids are dropped. A report with no master report
            /// gives an empty MasterReportIds array, and one with a master gives an array of one.
            /// </summary>
            private static string[] Ids(params DocumentId[] ids) =>
                (ids ?? new DocumentId[0]).Where(x => !ReferenceEquals(x, null) && !x.IsNull).Select(x => (string)x).ToArray();
        }
    }
}
