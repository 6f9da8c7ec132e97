/*
 * Raises the store to version 15 by rewriting access control lists. Each assembly resource gets
 * one ACL merged from all reports that reference it. Then every report and model has its current
 * ACL read and written back.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Newtonsoft.Json.Linq;
using TeslaDb;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Storage.Updater
{
    //ARSERVER-4260: проблема с правами доступа на .NET сборки в Скоростной отчет
    internal sealed class UpdaterV10Sp1ToV10Sp2 : IUpdater
    {
        public int TargetVersion
        {
            get { return 15; }
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "session caller dispose")]
        public void Update(IRootSession session)
        {
            UpdateAssembliesAcls(session);
            UpdateAclInAllRevisions(session);
        }

        private static void UpdateAssembliesAcls(IRootSession session)
        {
            // Only reports with a non-empty AssemblyResourceId are grouped, keyed by that id, and
            // each group's report ACLs are flattened and merged. For example, two reports sharing
            // one assembly give that resource a single ACL built from both reports' entries.
            var assemblyAcls =
                session.GetCollection<Server.Documents.Report>()
                    .Find(r => r.AssemblyResourceId != null && r.AssemblyResourceId != string.Empty)
                    .GroupBy(r => r.Value.AssemblyResourceId, r => session.RetrieveAcl<Server.Documents.Report>(r.Id),
                        (assemblyId, acls) => new
                        {
                            assemblyId,
                            acl = AccessControlEntry.Merge(acls == null
                                ? new AccessControlEntry[0]
                                : acls.SelectMany(acl => acl))
                        });

            foreach (var acl in assemblyAcls)
            {
                // The merged ACL is written to the Resource document whose id is the assembly
                // resource id.
                session.ReplaceAcl<Server.Documents.Resource>(new DocumentId(acl.assemblyId), acl.acl);
            }
        }

        // По каким то причинам реришны отчетов и моделей не перезаписывались, когда изменяли ACL
        private static void UpdateAclInAllRevisions(IRootSession session)
        {
            foreach (var collectionWithAcl in new[] { "reports", "models" })
            {
                foreach (var document in session.GetCollection(collectionWithAcl).Scan())
                {
                    var id = document.Id;
                    var acl = session.RetrieveAcl(collectionWithAcl, id);
                    // Writes back the same ACL it just read, once for each document in reports and
                    // models.
                    session.ReplaceAcl(collectionWithAcl, id, acl);
                }
            }
        }
    }
}
