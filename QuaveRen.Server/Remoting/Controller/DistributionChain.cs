#region Using directives

using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Represents a collection of distributions for which the same rendering should be executed.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class DistributionChain : Distribution
    {
        #region Public properties

        /// <summary>
        /// Gets or sets a list of distributions.
        /// </summary>
        [DataMember]
        public Distribution[] Items { get; set; }

        #endregion Public properties
    }
}
