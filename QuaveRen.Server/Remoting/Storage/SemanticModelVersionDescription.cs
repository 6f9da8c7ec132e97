#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
    /// <summary>
    /// Represents a semantic model version.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public sealed class SemanticModelVersionDescription : Description
    {
        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="SemanticModelVersionDescription"/> class.
        /// </summary>
        public SemanticModelVersionDescription()
        {
            // Sets CreatedBy to an empty string instead of null. Description marks CreatedBy as
            // required, so when a caller does not fill it in, a value is still present in the
            // serialized output.
            this.CreatedBy = "";
        }

        #endregion Ctor


        #region Public properties

        /// <summary>
        /// Gets or sets the version of the semantic model.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Version { get; set; }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Comment { get; set; }
        #endregion
    }
}
