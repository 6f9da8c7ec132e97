using System;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents an information of a rendering operation.
    /// </summary>
    [Serializable]
    public class RenderingOperationInfo : ReportOperationInfo
    {
        /// <summary>
        /// Gets or sets the rendering format.
        /// </summary>
        public string RenderingFormat { get; set; }
    }
}
