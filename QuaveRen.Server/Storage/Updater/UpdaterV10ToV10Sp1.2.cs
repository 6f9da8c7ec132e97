/*
 * Raises the store to version 13. It updates the default theme and moves report tags into
 * DocumentTag documents. It then round-trips each listed collection through an in-memory export
 * and import. Reports are exported with content and the other collections without, and ACLs are
 * left out in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaveRen.Server.Documents;
using Newtonsoft.Json.Linq;
using TeslaDb;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Storage.Updater
{
    internal sealed partial class UpdaterV10ToV10Sp1 : IUpdater
    {
        public int TargetVersion
        {
            get { return 13; }
        }

        public void Update(IRootSession session)
        {
            UpdateDefaultTheme(session);
            FillDocumentTags(session);

            // The key is a collection name. The value says whether that collection's content is
            // exported and imported as well.
            var collectionsAndExportContent = new Dictionary<string, bool>
            {
                {"reports", true},
                {"models", false},
                {"modeldrafts", false},
                {"themes", false},
                {"reportstyles", false},
                {"recources", false},
                {"scheduletemplates", false},
                {"datasources", false},
                {"datasets", false}
            };

            foreach (var collectionAndExportContent in collectionsAndExportContent)
            {
                using (var stream = new MemoryStream())
                {
                    session.Export(stream, new ExportOptions
                    {
                        IncludeContent = collectionAndExportContent.Value,
                        IncludeAcl = false,
                        Include = new HashSet<string> {collectionAndExportContent.Key}
                    });

                    // Rewinds the stream so Import reads from the start of what Export just wrote.
                    stream.Seek(0, SeekOrigin.Begin);

                    session.Import(stream, new ImportOptions
                    {
                        ImportContent = collectionAndExportContent.Value,
                        ImportAcl = false
                    });
                }
            }
        }

        private static void FillDocumentTags(IRootSession session)
        {
            // Ids of tags marked IsSystem. A report's system tags go into one DocumentTag with
            // UserRoleId -1.
            var systemTagIds = session.GetCollection<Tag>().Scan().Where(t => t.Value.IsSystem).Select(t => t.Id).ToArray();
            // Maps each personal tag id to the id of its creator's user role, whose name is
            // UserRolePrefix plus CreatedBy, compared case-insensitively. First throws if no such
            // role exists.
            var personalTagsUserRoleIds = session.GetCollection<Tag>().Find(t => !t.IsSystem)
                .Select(tag => new {tag, userRole = Role.UserRolePrefix + tag.CreatedBy})
                .Select(d => new {d.tag, userRoleId = session.Roles().First(r => string.Equals(r.Name, d.userRole, StringComparison.OrdinalIgnoreCase)).Id})
                .Select(t => new {Id = t.tag.Id, t.userRoleId})
                .ToDictionary(t => t.Id, t => t.userRoleId);

            var documentTags = session.GetCollection<DocumentTag>();
            foreach (var report in session.GetCollection("reports").Scan())
            {
                var tags = report.Value.Value<JArray>("Tags");
                if (tags == null) continue;

                var reportId = report.Id;
              
                var tagsId = tags.Select(t => t.ToObject<DocumentId>()).ToArray();

                var systemTags = tagsId.Where(t => t.In(systemTagIds)).ToArray();
                if (systemTags.Length > 0)
                {
                    // System tags get one DocumentTag with UserRoleId -1, separate from the
                    // per-role entries below.
                    var documentTag = new DocumentTag
                    {
                        UserRoleId = -1,
                        DocumentId = reportId,
                        Tags = systemTags
                    };
                    documentTags.Add(documentTag);
                }


                // Remaining tags found in the personal map are grouped by owner role, giving one
                // DocumentTag per role per report. For example, tags A and B created by one user
                // and C by another yield two DocumentTags. Tags in neither set are dropped.
                var groupAllTags = tagsId.Where(x => x.NotIn(systemTagIds) && personalTagsUserRoleIds.ContainsKey(x)).Select(x => x)
                     .GroupBy(k => personalTagsUserRoleIds[k], v => v, (userRoleId, tagIds) => new DocumentTag
                     {
                             UserRoleId = userRoleId,
                             DocumentId = reportId,
                             Tags = tagIds.ToArray()
                     });
             
                foreach (var documentTag in groupAllTags)
                {
                    documentTags.Add(documentTag);
                }
            }
        }
    }
}
