/*
 * Abstract serializable base for report tasks. It holds report identity and settings plus a
 * parameter collection that the constructor creates empty.
 */
using System;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.JobEntryTemplateFake
{
    [Serializable]
    [Obsolete]
    internal abstract class ReportTask : ITaskDefinition
    {
        private readonly ReportParameterCollection _parameters;

        protected ReportTask()
        {
            _parameters = new ReportParameterCollection();
        }

        public string ReportId { get; set; }

        public ReportType ReportType { get; set; }

        public bool IsReportPersistent { get; set; }

        public string UrlTemplate { get; set; }

        /// <summary>
        /// The collection is never null and cannot be replaced, but callers can add or remove
        /// parameters in it.
        /// </summary>
        public ReportParameterCollection Parameters
        {
            get { return _parameters; }
        }

        public string UserContext { get; set; }

        public string TenantCode { get; set; }
    }
}
