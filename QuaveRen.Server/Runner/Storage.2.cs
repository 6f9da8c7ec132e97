/*
 * Static helpers that reach document storage under a caller's auth token; each call opens its own
 * session or REST client and disposes it before returning. Ids may end in a version suffix after
 * the last '.', '/' or '?'. Model lookups swallow failures and return null or ModelInfo.Null,
 * Download logs and returns null, and Get lets exceptions through.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using QuaveRen.Server.Auditing;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Storage;
using TeslaDb.Client;
using TeslaDb.Common;

namespace QuaveRen.Server.Runner
{
	internal static class Storage
	{
		public static IDocumentSession OpenSession(string authToken)
		{
			return DocumentSession.Open(RestErrorHandler.ErrorCodeHandle, authToken, "storage", null);
		}

		public static IRestStorageClient CreateRestClient(string authToken)
		{
			return new RestStorageClient(authToken, AuditRequestSource.Agent);
		}

		public static Stream DownloadModel(string authToken, string key)
		{
			// The key yields a model id and an optional version; the model is looked up first, so
			// a missing model throws DocumentNotFoundException here instead of giving a null
			// stream.
			ModelKey modelKey = KeyFor.Model(key);
			Model model = FindModel(authToken, modelKey.Id);
			if (model == null)
				throw new DocumentNotFoundException("models", (DocumentId)key);

			// The version is put back as a suffix for Download to parse again; for example, model
			// id "m1" with version 2 becomes "m1.2", which parses to id "m1" and version 2.
			string id = modelKey.Version.HasValue
				? model.Id + "." + modelKey.Version.Value.ToString(CultureInfo.InvariantCulture)
				: model.Id;
			return Download<Model>(authToken, id);
		}

		public static Stream Download<T>(string authToken, string id, int? version = null) where T : Document
		{
			try
			{
				Tuple<DocumentId, int?> parsed = ParseVersion(id);
				using (IRestStorageClient client = CreateRestClient(authToken))
				{
					// An explicit version argument wins over the parsed suffix: "r.3" with version
					// 5 downloads "r" at version 5.
					return client.Download<T>(parsed.Item1, version ?? parsed.Item2, default(DownloadOptions));
				}
			}
			catch (Exception ex)
			{
				DiagContext.Runner.TraceError(string.Format("Unable to download document of type '{0}' using '{1}'", typeof(T).Name, id));
				DiagContext.Runner.TraceVerbose("Stack trace: " + ex.StackTrace);
				return null;
			}
		}

		public static T Get<T>(string authToken, string id) where T : Document
		{
			using (IDocumentSession session = OpenSession(authToken))
			{
				Tuple<DocumentId, int?> parsed = ParseVersion(id);
				return session.Get<T>(parsed.Item1, parsed.Item2).Value;
			}
		}

		public static DocumentId FindDefaultTheme(string authToken)
		{
			using (IDocumentSession session = OpenSession(authToken))
			{
				return session.GetDefaultTheme();
			}
		}

		public static ModelInfo GetReportModel(string authToken, string reportId)
		{
			using (IDocumentSession session = OpenSession(authToken))
			{
				try
				{
					Report report = session.Get<Report>((DocumentId)reportId, null).Value;
					// The result pairs the report's model id and version with the found model's
					// name; an empty id, a missing model or any exception gives ModelInfo.Null.
					if (string.IsNullOrEmpty(report.ModelId))
						return ModelInfo.Null;

					Model model = FindModel(authToken, report.ModelId);
					if (model == null)
						return ModelInfo.Null;

					return new ModelInfo(report.ModelId, report.ModelVersion, model.Name);
				}
				catch (Exception)
				{
					return ModelInfo.Null;
				}
			}
		}

		public static IEnumerable<IDocumentEnvelope<Model>> SelectModels(string authToken)
		{
			using (IDocumentSession session = OpenSession(authToken))
			{
				return session.GetCollection<Model>().Scan();
			}
		}

		public static Model FindModel(string authToken, string id)
		{
			try
			{
				using (IDocumentSession session = OpenSession(authToken))
				{
					IDocumentEnvelope<Model> envelope = session.FindModel(id);
					return envelope != null ? envelope.Value : null;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static string ResolveModelName(string authToken, string id)
		{
			Model model = FindModel(authToken, id);
			if (model == null)
				return null;
			return model.Name;
		}

		private static Tuple<DocumentId, int?> ParseVersion(string idrev, bool lastVersion = false)
		{
			int? version = null;
			DocumentId documentId;
			// Splits at the last separator: "rep.7" gives id "rep" and version 7. The suffix is
			// dropped even when it is not a number, so "a.b" gives id "a" and no version.
			// lastVersion also strips the suffix but leaves the version null, and a null input
			// goes straight to the id.
			int separatorIndex = (idrev ?? string.Empty).LastIndexOfAny(new[] { '.', '/', '?' });
			if (separatorIndex < 0)
			{
				documentId = (DocumentId)idrev;
			}
			else
			{
				string versionText = idrev.Substring(separatorIndex + 1);
				documentId = (DocumentId)idrev.Substring(0, separatorIndex);
				int parsedVersion;
				if (!lastVersion && int.TryParse(versionText, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedVersion))
					version = parsedVersion;
			}
			return Tuple.Create(documentId, version);
		}
	}
}
