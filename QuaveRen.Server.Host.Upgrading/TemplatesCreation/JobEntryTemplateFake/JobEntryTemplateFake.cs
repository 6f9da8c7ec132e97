using System;
using System.Diagnostics.CodeAnalysis;

namespace QuaveRen.Server.Host.Upgrading.TemplatesCreation.JobEntryTemplateFake
{
    /// <summary>
    /// Defines a report type.
    /// </summary>
    [Obsolete]
    internal enum ReportType : byte
    {
        /// <summary>
        /// The declared order sets the stored byte values, so reordering members would change how
        /// existing data reads.
        /// </summary>
        QuaveRen,
        Stryker,
    }

    /// <summary>
    /// Defines how report parameters are provided when scheduling task.
    /// </summary>
    [Serializable]
    public enum ReportParameterDomain : byte
    {
        /// <summary>
        /// Values specified when creating a task.
        /// </summary>
        SpecifiedValues,
        /// <summary>
        /// All possible valid report parameter values.
        /// </summary>
        SelectAll,
        /// <summary>
        /// Parameter values provided on output step execution.
        /// </summary>
        AcceptingDynamicValues
    }

    /// <summary>
    /// This is kept only so older job data with this shape can still be described.
    /// </summary>
    [Obsolete]
    internal interface ITaskDistribution {
        /// <summary>
        /// This holds an array of distribution methods. It may be replaced as a whole through the
        /// setter.
        /// </summary>
        ITaskDistributiveMethod[] Methods { get; set; }
    }
}
