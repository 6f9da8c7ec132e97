/*
 * Serializable report task that adds no members of its own to ReportTask.
 */
using System;

namespace QuaveRen.Server.Implementation
{
    [Serializable]
    public class PopulateParametersTask : ReportTask
    {
    }
}
