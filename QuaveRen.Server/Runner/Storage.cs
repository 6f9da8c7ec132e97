/*
 * Static helpers over the document storage service; each call opens a short-lived session or REST
 * client from the caller's auth token. An id may end in a version after a '.', '/' or '?'
 * separator, which ParseVersion splits off. Model lookups catch exceptions and return null or
 * ModelInfo.Null, and Download traces its errors and returns null, while Get lets exceptions
 * propagate.
 */
namespace QuaveRen.Server.Runner {
    using QuaveRen.Server.Diagnostics;
    using QuaveRen.Server.Documents;
    using QuaveRen.Server.Extensibility;
    using QuaveRen.Server.Storage;
    using System;
    using System.Globalization;
    using System.IO;
    using TeslaDb.Client;
    using TeslaDb.Common;
    using QuaveRen.Server.Auditing;

    internal static class Storage {
        public static IDocumentSession OpenSession(string authToken) =>
            DocumentSession.Open(RestErrorHandler.ErrorCodeHandle, authToken, "storage", null);

        public static IRestStorageClient CreateRestClient(string authToken) => new RestStorageClient(authToken, AuditRequestSource.Runner);

        public static Stream DownloadModel(string authToken, string key) {
            // The key is split into Id and Version. The model is looked up by Id first, and
            // because FindModel returns null on any error, a storage failure also ends as
            // DocumentNotFoundException with the original key.
            var modelKey = KeyFor.Model(key);

            var model = FindModel(authToken, modelKey.Id);
            if (model == null) {
                throw new DocumentNotFoundException("models", (DocumentId)key);
            }

            // Example: key with id "m1" and version 3 downloads "m1.3", which ParseVersion inside
            // Download splits back into "m1" and 3.
            return Download<Model>(authToken, modelKey.Version == null ? model.Id : $"{model.Id}.{modelKey.Version.Value.ToString(CultureInfo.InvariantCulture)}");
        }

        public static Stream Download<T>(string authToken, string id, int? version = default(int?))
            where T : Document {
            try {
                // An explicit version argument takes priority over a version parsed from the id.
                var idVersion = ParseVersion(id);
                using (var client = CreateRestClient(authToken))
                    return client.Download<T>(idVersion.Item1, version ?? idVersion.Item2);
            }
            catch (Exception ex) {
                DiagContext.Runner.TraceError($"Unable to download document of type '{typeof(T).Name}' using '{id}'");
                DiagContext.Runner.TraceVerbose("Stack trace: " + ex.StackTrace);
                // Every failure, including a bad id or a transport error, becomes a null stream,
                // so callers must check the result for null.
                return null;
            }
        }

        public static T Get<T>(string authToken, string id) where T : Document {
            using (var session = OpenSession(authToken)) {
                var item = ParseVersion(id);
                return session.Get<T>(item.Item1, item.Item2).Value;
            }
        }

        public static DocumentId FindDefaultTheme(string authToken) {
            using (IDocumentSession session = OpenSession(authToken)) {
                return session.GetDefaultTheme();
            }
        }

        public static ModelInfo GetReportModel(string authToken, string reportId) {
            using (var session = OpenSession(authToken)) {
                try {
                    var report = session.Get<Report>((DocumentId)reportId).Value;
                    // A report without a model, a missing model or any exception all give
                    // ModelInfo.Null. The version returned is the one stored on the report.
                    if (string.IsNullOrEmpty(report.ModelId))
                        return ModelInfo.Null;

                    var model = FindModel(authToken, report.ModelId);
                    return model == null ? ModelInfo.Null : new ModelInfo(report.ModelId, report.ModelVersion, model.Name);
                }
                catch (Exception)
                {
                    return ModelInfo.Null;
                }
            }
        }

        public static System.Collections.Generic.IEnumerable<IDocumentEnvelope<Model>> SelectModels(string authToken) {
            using (var session = OpenSession(authToken)) {
                return session.GetCollection<Model>().Scan();
            }
        }

        public static Model FindModel(string authToken, string id) {
            try {
                using (var session = OpenSession(authToken)) {
                    var model = session.FindModel(id);
                    return model == null ? null : model.Value;
                }
            }
            catch (Exception) {
                return null;
            }
        }

        public static string ResolveModelName(string authToken, string id) {
            var model = FindModel(authToken, id);
            return model == null ? null : model.Name;
        }

        /// <summary>
        /// Splits at the last separator. For example, "a.b/3" gives ("a.b", 3). "abc.x" gives
        /// ("abc", null), still truncated. "abc" gives ("abc", null). With lastVersion set, the
        /// suffix is stripped but the version stays null.
        /// </summary>
        private static Tuple<DocumentId, int?> ParseVersion(string idrev, bool lastVersion = false) {
            int? revision = null;
            var separatorPosition = (idrev ?? string.Empty).LastIndexOfAny(new[] { '.', '/', '?' });
            if (separatorPosition < 0)
                return Tuple.Create((DocumentId)idrev, revision);

            var revisionString = idrev.Substring(separatorPosition + 1);
            var id = (DocumentId)idrev.Substring(0, separatorPosition);

            int revisionNumber;
            if (!lastVersion && int.TryParse(revisionString, NumberStyles.Integer, CultureInfo.InvariantCulture, out revisionNumber))
                revision = revisionNumber;

            return Tuple.Create(id, revision);
        }
    }
}
