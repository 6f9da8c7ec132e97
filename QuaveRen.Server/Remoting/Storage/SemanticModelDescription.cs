#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
    /// <summary>
    /// Represents current semantic model version information.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public sealed class SemanticModelDescription : Description
    {
        #region Public properties

        /// <summary>
        /// Gets or sets the current version.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int CurrentVersion { get; set; }

        /// <summary>
        /// Gets or sets the current version comment.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string CurrentComment { get; set; }

        /// <summary>
        /// Gets or sets the number of reports associated with the model.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int ReportCount { get; set; }

        #endregion Public properties
    }
}
