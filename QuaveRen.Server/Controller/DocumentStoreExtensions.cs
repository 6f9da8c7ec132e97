/*
 * Helpers look up report schedules and typed documents by id: one throws when a schedule is
 * missing, the others report whether a session opened for a user finds it.
 */
using System;
using System.Linq;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Controller
{
	static class DocumentStoreExtensions
	{
		public static IDocumentEnvelope<Server.Documents.ReportSchedule> FindSchedule(this IDocumentSession session, string policyId)
		{
			var result = session.GetCollection<Server.Documents.ReportSchedule>().Find(d => d.Id == policyId).FirstOrDefault();
			// No match yields null from FirstOrDefault, which becomes an exception here.
			if (result == null)
			{
				throw new DocumentNotFoundException($"Report schedule with {policyId} was not found.");
			}
			return result;
		}

		public static bool CanReadSchedule(this IDocumentEngine store, IUser user, string policyId)
		{
			using (var session = store.OpenSession(user))
			{
				var policy = session.GetCollection<Server.Documents.ReportSchedule>().Find(d => d.Id == policyId).FirstOrDefault();
				return policy != null;
			}
		}

		public static bool CanRead<T>(this IDocumentEngine store, IUser user, DocumentId documentId)
		{
			try
			{
				using (var session = store.OpenSession(user))
				{
					var doc = session.Get<T>(documentId);
					return doc != null;
				}
			}
			catch (Exception)
			{
				// Any exception, not only absence, is treated as unreadable.
				return false;
			}
		}
	}
}
