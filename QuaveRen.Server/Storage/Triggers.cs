using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuaveRen.Server.Documents;
using TeslaDb.Common;
using TeslaDb.Documents;

namespace QuaveRen.Server.Storage.Triggers
{
    internal static partial class DataSetsTriggers
    {
        /// <summary>A data set that names a data source must name one that exists.</summary>
        private static void ValidateDataSet(TriggerArgs e)
        {
            var dataSourceId = e.New.Value.Value<string>("DataSourceId");
            if (string.IsNullOrEmpty(dataSourceId))
                return;
            using (var session = e.Session.Impersonate(Users.LocalAdmin))
            {
                if (ArsDocumentCollections.SharedDataSources(session).Get(dataSourceId) == null)
                    throw new DocumentNotFoundException(ArsCollections.DataSources, dataSourceId);
            }
        }
    }

    static partial class ReportsTriggers
    {
        /// <summary>Marks the reports whether another report uses them as a subreport; ids of missing reports are skipped.</summary>
        private static void UpdateIsSubreportFlag(IDocumentSession session, DocumentId[] reportIds, bool isSubreport)
        {
            using (var admin = session.Impersonate(Users.LocalAdmin))
            {
                var reports = ArsDocumentCollections.Reports(admin);
                foreach (var id in reportIds)
                {
                    var report = reports.Get(id);
                    if (report == null || report.Value.IsSubreport == isSubreport)
                        continue;
                    report.Value.IsSubreport = isSubreport;
                    reports.Update(id, report.Value);
                }
            }
        }
    }
}

namespace QuaveRen.Server.Storage.Updater
{
    /// <summary>
    /// Moves a store to schema version 16: reports and report styles go through an export and
    /// import of themselves with their content, so that the import handlers of this version fill
    /// what they describe (report type, master, orientation, parameters, embedded data source;
    /// style targets).
    /// </summary>
    internal sealed class UpdaterV10ToV11 : IUpdater
    {
        public int TargetVersion => 16;

        public void Update(IRootSession session)
        {
            foreach (var collectionName in new[] { ArsCollections.Reports, ArsCollections.Styles })
            {
                using (var stream = new MemoryStream())
                {
                    session.Export(stream, new ExportOptions { IncludeContent = true, IncludeAcl = false, Include = new HashSet<string> { collectionName } });
                    stream.Seek(0, SeekOrigin.Begin);
                    session.Import(stream, new ImportOptions { ImportContent = true, ImportAcl = false });
                }
            }
        }
    }

    /// <summary>Moves a store to schema version 17, whose collections (UI settings, printers) every engine start creates: it only raises the version, like UpdaterEmpty.</summary>
    internal sealed class UpdaterV11ToV11Sp2Jp : IUpdater
    {
        public int TargetVersion => 17;

        public void Update(IRootSession session)
        {
        }
    }
}

namespace QuaveRen.Server.Storage
{
    internal static class SettingsExtensions
    {
        /// <summary>The setting, or the default when it is missing or empty (Storage.Rest.DisableEveryoneRoleMiddleware).</summary>
        public static string Get(this IDictionary<string, string> settings, string key, string defval)
        {
            string value;
            return settings != null && settings.TryGetValue(key, out value) && !string.IsNullOrEmpty(value) ? value : defval;
        }
    }
}
