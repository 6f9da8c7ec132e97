using System.Linq;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Storage;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage
{
    /// <summary>Clean-up of the values that refer to a resource being deleted (Storage.Triggers.DeleteTriggers).</summary>
    internal static class ResourceCollectionExtensions
    {
        /// <summary>Clears the site logos that name the resource.</summary>
        public static void CleanupInvalidatedValues(IDocumentSession session, DocumentId resourceId)
        {
            using (var admin = session.Impersonate(Users.LocalAdmin))
            {
                var settings = admin.UiSettings();
                var common = settings?.Value.CommonSiteSettings;
                if (common == null) return;
                var changed = false;
                if (common.HeaderLogo == resourceId) { common.HeaderLogo = DocumentId.Null; changed = true; }
                if (common.MobileLogo == resourceId) { common.MobileLogo = DocumentId.Null; changed = true; }
                if (common.LoginLogo == resourceId) { common.LoginLogo = DocumentId.Null; changed = true; }
                if (common.Favicon == resourceId) { common.Favicon = DocumentId.Null; changed = true; }
                if (changed)
                    admin.GetCollection<UiSetting>().Update(settings.Id, settings.Value);
            }
        }
    }
}

namespace QuaveRen.Server.ReportExecution.Jobs
{
    /// <summary>What deleting a schedule template does to the schedules made from it (Storage.Triggers.DeleteTriggers).</summary>
    internal static class ReportJobExtensions
    {
        /// <summary>Withdraws every access entry of the schedules made from the template.</summary>
        public static void RemoveTemplateJobsAcl(IDocumentSession session, DocumentId templateId)
        {
            using (var admin = session.Impersonate(Users.LocalAdmin))
            {
                var schedules = admin.ReportSchedules();
                foreach (var schedule in schedules.Find(s => s.TemplateId != null && (DocumentId)s.TemplateId == templateId))
                    schedules.ReplaceAcl(schedule.Id, new AccessControlEntry[0]);
            }
        }
    }
}
