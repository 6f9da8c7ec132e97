using QuaveRen.Server.Journal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class RenderReportTask : ReportTask
    {
        /// <summary>
        /// Name of report.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Every member must stay serializable. With interface-typed ExtensionSettings, the runtime
        /// dictionary type must be serializable too.
        /// </summary>
        public string Extension { get; set; }
        public IDictionary<string, string> ExtensionSettings { get; set; }
        public string[] ImpersonateRoles { get; set; }

        /// <summary>
        /// Flag indicating whether the request is from a schedule.
        /// </summary>
        public bool FromSchedule { get; set; }

        /// <summary>
        /// Amount of pages to render for preview
        /// </summary>
        public int PreviewPages { get; set; }

        /// <summary>
        /// Whether the report is kept in the store (not a temporary one).
        /// </summary>
        public bool IsReportPersistent { get; set; }
    }
}
