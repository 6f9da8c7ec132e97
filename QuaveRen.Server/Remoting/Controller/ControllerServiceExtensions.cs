/*
 * Extension methods over IControllerService that build and insert a default cache policy for a
 * report, list a report's schedule policies, and turn the controller's license status into
 * exceptions. Each method works only through the controller it is given and keeps no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Caching;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.Scheduling;
using QuaveRen.Server.Security;

namespace QuaveRen.Server.Remoting.Controller
{
    public static class ControllerServiceExtensions
    {
        /// <summary>
        /// Builds a normal-priority cache policy for reportId whose absolute expiration is extended
        /// by one hour. It records currentUser as creator and modifier and the current UTC time as
        /// both dates, then passes the policy to InsertPolicy with Id left as Guid.Empty; a null
        /// controller throws NullReferenceException at that call.
        /// </summary>
        public static void CreateCachePolicy(this IControllerService controller, string token, string reportId, string currentUser)
        {
            var cachePolicy = new Policy
            {
                Id = Guid.Empty,
                Name = "[cache]",
                TargetId = reportId,
                ModifiedBy = currentUser,
                CreatedBy = currentUser,
                ModifiedDate = DateTime.UtcNow,
                CreationDate = DateTime.UtcNow,
                PolicyType = PolicyType.Cache,
                CachePolicy = new CachePolicy
                {
                    Priority = CacheItemPriority.Normal,
                    AbsoluteExpirationAppendage = TimeSpan.FromHours(1)
                }
            };
            controller.InsertPolicy(token, cachePolicy);
        }

        public static IEnumerable<Policy> GetReportSchedules(this IControllerService controller, string reportId, string token)
        {
            // The as-cast yields null when SelectPolicies returns a result other than
            // PolicyCollectionQueryResult, and the final ?? turns a null chain result into an
            // empty sequence. Where is deferred, so OneTimeSchedule and RecurringSchedule
            // filtering runs only when the caller enumerates.
            return controller
                .IfNotNull(c => c.SelectPolicies(token, new TargetPolicyQuery { TargetId = reportId }) as PolicyCollectionQueryResult)
                .IfNotNull(x => x.Collection)
                .IfNotNull(col => col.Where(x => x.PolicyType == PolicyType.OneTimeSchedule || x.PolicyType == PolicyType.RecurringSchedule))
                ?? Enumerable.Empty<Policy>();
        }


        public static void CheckLicense(this IControllerService controller)
        {
            // A null controller counts as Invalid, so it raises the invalid-license exception
            // rather than a NullReferenceException; any status other than Invalid or Expired
            // returns normally.
            LicenseStatus status = controller != null ? controller.GetLicenseStatus(SubjectFactory.GetControllerId()) : LicenseStatus.Invalid;

            if (status == LicenseStatus.Invalid)
            {
                throw ArsException.InvalidLicenseException();
            }

            if (status == LicenseStatus.Expired)
            {
                throw ArsException.ExpiredLicenseException();
            }
        }
    }
}
