/*
 * Serializable list of report parameters that adds nothing to List<ReportParameter>.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.JobEntryTemplateFake
{
    [Serializable]
    [Obsolete]
    internal class ReportParameterCollection : List<ReportParameter>
    {}
}
