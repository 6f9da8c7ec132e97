#region Using directives

using System.Collections.Generic;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Represents a custom distribution.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public class CustomDistribution : Distribution
    {
        #region Public properties

        /// <summary>
        /// Gets or sets the URI of the assembly containing distributor.
        /// </summary>
        [DataMember]
        public string Assembly { get; set; }

        /// <summary>
        /// Gets or sets the unique type name of the distributor.
        /// </summary>
        [DataMember]
        public string Distributor { get; set; }

        /// <summary>
        /// Gets or sets the distributor configuration.
        /// </summary>
        [DataMember]
        public IDictionary<string, string> Configuration { get; set; }

        #endregion Public properties
    }
}
