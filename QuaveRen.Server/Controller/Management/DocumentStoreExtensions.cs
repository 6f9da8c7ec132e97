/*
 * Looks up report schedules through a session opened for a user, and treats a schedule that the
 * user can find as one the user can read.
 */
using System;
using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Remoting.Controller;
using TeslaDb.Common;
using TeslaDb.Linq;

namespace QuaveRen.Server.Controller.Management
{
    internal static class DocumentStoreExtensions
    {
        /// <summary>
        /// A non-admin with no matching schedule gets DocumentNotFoundException; an admin gets null
        /// instead, so callers must handle both outcomes.
        /// </summary>
        public static IDocumentEnvelope<ReportSchedule> FindSchedule(this IDocumentSession session, string policyId)
        {
            var schedule =
                session.GetCollection<ReportSchedule>().Find(d => d.Id == policyId).FirstOrDefault();
            if (schedule == null && !session.GetCurrentUser().IsAdmin())
            {
                throw new DocumentNotFoundException(Conventions.GetCollectionName<ReportSchedule>(),
                    (DocumentId) policyId);
            }

            return schedule;
        }

        /// <summary>
        /// Access is granted if the policy's own schedule is visible; otherwise a non-empty
        /// ParentId allows a second lookup for the parent's schedule.
        /// </summary>
        public static bool CanReadSchedule(this IDocumentEngine store, IUser user, Policy policy)
        {
            using (var session = store.OpenSession(user))
            {
                var schedules = session.GetCollection<ReportSchedule>();
                if (schedules.Find(d => d.Id == policy.Id.ToString()).FirstOrDefault() != null)
                {
                    return true;
                }

                if (string.IsNullOrEmpty(policy.ParentId))
                {
                    return false;
                }

                return schedules.Find(d => d.Id == policy.ParentId).FirstOrDefault() != null;
            }
        }

        public static bool CanReadSchedule(this IDocumentEngine store, IUser user, string policyId)
        {
            using (var session = store.OpenSession(user))
            {
                var schedules = session.GetCollection<ReportSchedule>();
                return schedules.Find(d => d.Id == policyId).FirstOrDefault() != null;
            }
        }

        /// <summary>
        /// Any exception, including one from opening the session, gives false, so a denied read and
        /// a failing store look the same to callers.
        /// </summary>
        public static bool CanRead<T>(this IDocumentEngine store, IUser user, DocumentId documentId)
        {
            try
            {
                using (var session = store.OpenSession(user))
                {
                    return session.Get<T>(documentId) != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
