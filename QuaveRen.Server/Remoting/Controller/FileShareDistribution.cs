#region Using directives

using System.Runtime.Serialization;
using QuaveRen.Server.Scheduling;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Represents a file system distribution.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class FileShareDistribution : Distribution
    {
        #region Public properties

        /// <summary>
        /// Gets or sets the file name.
        /// </summary>
        [DataMember]
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        [DataMember]
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the user.
        /// </summary>
        /// <remarks>
        /// Use the user name when storing reports remotely.
        /// </remarks>
        [DataMember]
        public string User { get; set; }

        /// <summary>
        /// Gets or sets the user password.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the existing file.
        /// </summary>
        [DataMember]
        public ExistingFileBehavior ExistingBehavior { get; set; }

        /// <summary>
        /// Gets or sets the file extension behavior.
        /// </summary>
        [DataMember]
        public FileExtensionBehavior ExtensionBehavior { get; set; }

        #endregion Public properties
    }
}
