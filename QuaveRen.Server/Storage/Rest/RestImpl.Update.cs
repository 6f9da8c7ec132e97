/*
 * Replaces the stored content of one document in a named collection with the gzip-compressed
 * request body, keeping most of its existing metadata. The body is decompressed once, then a
 * branch chosen by collection type describes or patches the bytes, validates them against the
 * stored document and writes them as a new revision. The revision comment comes from the query
 * string. Reports also get their subreport links patched and the update audited, and models are
 * patched against their next version number.
 */
using System;
using System.IO;
using System.Linq;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Validation.Describe;
using Microsoft.Owin;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage.Rest
{
    internal static partial class RestImpl
    {
        internal static object Update(
            this IDocumentSession session,
            string collectionName,
            Stream content,
            IOwinContext ctx,
            string id)
        {
            // An empty name throws ArgumentNullException as well, not only null.
            if (string.IsNullOrEmpty(collectionName))
                throw new ArgumentNullException(nameof(collectionName));

            if (content == null)
                throw new ArgumentNullException(nameof(content));

            var query = ctx.Request.Query;

            var data = content.ToByteArray().DecompressGZip();

            var comment = query.Get("description", string.Empty);
            // The "comment" parameter falls back to "description", which falls back to an empty
            // string. For example, ?description=x with no comment gives the revision comment "x".
            var revisionComment = query.Get("comment", comment);

            if (IsCollection<Report>(collectionName))
            {
                var reports = session.Reports();
                var oldReport = reports.Get(id).Value;
                var newReport = DescribeImpl.DescribeReport(data);
                // Only type, model reference, theme and the parametrized flag come from the
                // uploaded report. Other stored fields keep their old values.
                oldReport.Type = newReport.Type;
                oldReport.ModelId = newReport.ModelId;
                oldReport.ModelVersion = newReport.ModelVersion;
                oldReport.ThemeId = newReport.ThemeId;
                oldReport.IsParametrized = newReport.IsParametrized;

                Validate(ctx, oldReport, data, session);

                var noPatch = query.Get("nopatchref", false);
                // nopatchref=true switches link patching from None to Invalidate.
                var action = noPatch ? PatchAction.Invalidate : PatchAction.None;

                // Link patching may rewrite data through ref and also yields the subreport ids. A
                // non-null result is returned to the caller in place of the update, so nothing is
                // written or audited.
                object patched = ReportPatchImpl.PatchReportLinks(reports, id, oldReport.Type, action, ref data, out string[] subreportIds);

                if (patched != null)
                    return patched;

                oldReport.SubreportIds = subreportIds.Select(s => (DocumentId)s).ToArray();


                // Report and model updates pass true as the last argument, while every other
                // collection passes false.
                reports.Update(id, oldReport, stream => { stream.Write(data, 0, data.Length); }, revisionComment, true);
                AuditImpl.OnUpdateReport(ctx, session, id);
            }
            else if (IsCollection<Model>(collectionName))
            {
                var models = ArsDocumentCollections.Models(session);
                var envelope = models.Get(id);
                var oldModel = envelope.Value;
                // Patching receives the stored version plus one (stored 3 gives 4). Its output
                // replaces data before describing and validation.
                data = ModelPatcher.Patch(new MemoryStream(data), envelope.Version + 1).ToArray();
                // The return value is discarded, so only the call's side effects or exceptions
                // affect the update.
                DescribeImpl.DescribeDataModel(data);

                Validate(ctx, oldModel, data, session);
                models.Update(
                    id,
                    oldModel,
                    stream =>
                    {
                        stream.Write(data, 0, data.Length);
                    }, revisionComment, true);
            }
            else if (IsCollection<ModelDraft>(collectionName))
            {
                var drafts = session.ModelDrafts();
                var oldModel = drafts.Get(id).Value;

                DescribeImpl.DescribeDataModel(data);

                Validate(ctx, oldModel, data, session);
                drafts.Update(id, oldModel, stream => stream.Write(data, 0, data.Length), revisionComment, false);
            }
            else if (IsCollection<Theme>(collectionName))
            {
                var themes = session.Themes();
                var oldTheme = themes.Get(id).Value;
                // Themes are validated before describing. The described theme replaces the stored
                // object, but name, description, tags and the default flag are carried over.
                Validate(ctx, oldTheme, data, session);
                var newTheme = DescribeImpl.DescribeTheme(data);
                newTheme.Name = oldTheme.Name;
                newTheme.Description = oldTheme.Description;
                newTheme.Tags = oldTheme.Tags;
                newTheme.IsDefault = oldTheme.IsDefault;
                themes.Update(id, newTheme, stream => { stream.Write(data, 0, data.Length); }, revisionComment, false);
            }
            else if (IsCollection<ReportStyle>(collectionName))
            {
                var styles = session.Styles();
                var oldStyle = styles.Get(id).Value;
                Validate(ctx, oldStyle, data, session);
                styles.Update(id, oldStyle, stream => stream.Write(data, 0, data.Length), revisionComment, false);
            }
            else if (IsCollection<SharedPolicyTemplate>(collectionName))
            {
                var policies = session.SharedPolicyTemplates();
                var oldPolicy = policies.Get(id).Value;
                Validate(ctx, oldPolicy, data, session);
                policies.Update(id, oldPolicy, stream => stream.Write(data, 0, data.Length), revisionComment, false);
            }
            else if (IsCollection<TemporaryDocument>(collectionName))
            {
                // Temporary documents go through the generic collection lookup. Their stored value
                // is written back unchanged with the new content, without validation.
                var tempDocuments = session.GetCollection(collectionName);
                var json = tempDocuments.Get(id).Value;
                tempDocuments.Update(id, json, stream => stream.Write(data, 0, data.Length), revisionComment, false);
            }
            else
            {
                throw new NotSupportedException($"Unsupported collection type '{collectionName}'");
            }

            // Every successful branch returns the same id, wrapped in an ObjectWrapper.
            return new ObjectWrapper<string>(id);
        }
    }
}
