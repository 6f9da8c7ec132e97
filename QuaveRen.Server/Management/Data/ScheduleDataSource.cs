/*
 * Exposes schedule policies for a template to declarative data binding, with one select returning
 * the policies and another their count, both delegating to a scheduler facade.
 */
using System.Collections.Generic;
using System.ComponentModel;
using QuaveRen.Server.Management.Remoting;
using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.Management.Data
{
    [DataObject(true)]
    internal static class ScheduleDataSource
    {
        /// <summary>
        /// Builds a new facade from the shared service factory on every access, so each select call
        /// works through its own instance.
        /// </summary>
        private static SchedulerServiceFacade Scheduler
        {
            get
            {
                return new SchedulerServiceFacade(ServiceFactory.Instance);
            }
        }

        [DataObjectMethod(DataObjectMethodType.Select)]
        public static IEnumerable<Policy> SelectSchedulePoliciesByTemplateId(string templateId)
        {
            return Scheduler.SelectPoliciesByTemplateId(templateId);
        }

        [DataObjectMethod(DataObjectMethodType.Select)]
        public static int SelectSchedulePoliciesCountByTemplateId(string templateId)
        {
            return Scheduler.SelectPoliciesCountByTemplateId(templateId);
        }
    }
}
