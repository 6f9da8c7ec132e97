/*
 * Report task that adds a name and a file extension to the base report settings.
 */
using System;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.JobEntryTemplateFake
{
    [Serializable]
    [Obsolete]
    internal class RenderReportTask : ReportTask
    {
        public string Name { get; set; }

        public string Extension { get; set; }
    }
}
