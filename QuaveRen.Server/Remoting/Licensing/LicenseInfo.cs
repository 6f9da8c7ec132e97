/*
 * Serializable contract form of a license, holding its serial key, package, status and remaining
 * days. LicensingContractExtension.FromDataContract turns it into the server-side LicenseInfo.
 */
#region Using directives

using System;
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Licensing
{
    /// <summary>
    /// Defines data contract for the license.
    /// </summary>
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/controller")]
    public sealed class LicenseInfo
    {
        [DataMember]
        public String SerialKey { get; set; }

        [DataMember]
        public PackageCode Package { get; set; }

        [DataMember]
        public LicenseStatus Status { get; set; }

        [DataMember]
        public int DaysLeft { get; set; }
    }
}
