using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents an information of a printing operation.
    /// </summary>
    [Serializable]
    public class PrintingOperationInfo : ReportOperationInfo
    {
        /// <summary>
        /// Gets or sets the printing system name.
        /// </summary>
        public string RenderingFormat { get; set; }

        /// <summary>
        /// Gets or sets printing parameters.
        /// </summary>
        public string Details { get; set; }
    }
}
