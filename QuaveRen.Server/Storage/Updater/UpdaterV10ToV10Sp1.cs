/*
 * Storage upgrade step that records the default theme on the session, builds DocumentTag records
 * from each report's embedded tag list, and then round-trips listed collections through an
 * in-memory export and import. Tag filling runs before the round-trip and reads reports through
 * the raw JSON collection, so it sees the Tags field as stored before the re-import.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaveRen.Server.Documents;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Storage.Updater
{
    internal sealed class UpdaterV10ToV10Sp1 : IUpdater
    {
        /// <summary>
        /// Version number this updater reports through IUpdater.
        /// </summary>
        public int TargetVersion => 13;

        public void Update(IRootSession session)
        {
            UpdateDefaultTheme(session);
            FillDocumentTags(session);

            // Maps each collection name to whether its content is exported and re-imported; only
            // reports carry content, the rest pass without content and without ACLs.
            var collections = new Dictionary<string, bool>
            {
                ["reports"] = true,
                ["models"] = false,
                ["modeldrafts"] = false,
                ["themes"] = false,
                ["reportstyles"] = false,
                ["recources"] = false,
                ["scheduletemplates"] = false,
                ["datasources"] = false,
                ["datasets"] = false
            };

            foreach (var collectionName in collections)
            {
                var stream = new MemoryStream();
                session.Export(stream, new ExportOptions
                {
                    IncludeContent = collectionName.Value,
                    IncludeAcl = false,
                    Include = new HashSet<string> { collectionName.Key },
                });

                // Rewinds the stream Export just filled; without this, Import would start reading
                // at the end and find nothing.
                stream.Seek(0, SeekOrigin.Begin);

                session.Import(stream, new ImportOptions
                {
                    ImportContent = collectionName.Value,
                    ImportAcl = false
                });
            }
        }

        private static void UpdateDefaultTheme(IRootSession session)
        {
            // Picks the first theme whose raw JSON has IsDefault set; if none matches, the
            // session's default theme is left unchanged.
            var defaultTheme = session.GetCollection("themes").Scan().FirstOrDefault(t => t.Value.Value<bool>("IsDefault"));
            if (defaultTheme == null)
            {
                return;
            }

            session.UpdateDefaultTheme(defaultTheme.Id);
        }

        private static void FillDocumentTags(IRootSession session)
        {
            var systemTagIds = (from t in session.GetCollection<Tag>().Scan() where t.Value.IsSystem select t.Id).ToArray();
            // Maps each personal tag id to the id of the role named "user$" plus the tag's
            // creator, compared case-insensitively; First throws if that role is missing.
            var personalTagsUserRoleIds =
                (from tag in session.GetCollection<Tag>().Find(t => !t.IsSystem)
                    let userRole = "user$" + tag.CreatedBy
                    let userRoleId = session.Roles().First(r => string.Equals(r.Name, userRole, StringComparison.OrdinalIgnoreCase)).Id
                        select new { tag.Id, userRoleId })
                    .ToDictionary(t => t.Id, t => t.userRoleId);
            var documentTagsCollection = session.GetCollection<DocumentTag>();
            foreach (var report in session.GetCollection("reports").Scan())
            {
                var tags = report.Value.Value<JArray>("Tags");
                if (tags == null)
                {
                    continue;
                }

                var reportId = report.Id;
                var reportTagIds = (from t in tags select t.ToObject<DocumentId>()).ToArray();
                var systemTags = (from t in reportTagIds where t.In(systemTagIds) select t).ToArray();
                // System tags share one DocumentTag with UserRoleId -1 instead of one per user.
                if (systemTags.Length > 0)
                {
                    var docTag = new DocumentTag { UserRoleId = -1, DocumentId = reportId, Tags = systemTags };
                    documentTagsCollection.Add(docTag);
                }

                var nonSystemTagIds = from x in reportTagIds where x.NotIn(systemTagIds) select x;
                // Groups personal tags by owner role, e.g. tags [s1, p1, p2] with s1 system and
                // p1, p2 owned by role 7 give (-1, [s1]) and (7, [p1, p2]); any non-system id
                // absent from the map makes the lookup throw.
                var personalTagGroup = nonSystemTagIds.GroupBy(v => personalTagsUserRoleIds[v], v => v, (userRoleId, tagIds) => new DocumentTag { UserRoleId = userRoleId, DocumentId = reportId, Tags = tagIds.ToArray() });
                foreach (var docTag in personalTagGroup)
                {
                    documentTagsCollection.Add(docTag);
                }
            }
        }
    }
}
