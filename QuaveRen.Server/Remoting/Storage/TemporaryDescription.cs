/*
 * An empty Description subtype whose own contract type marks an item as temporary.
 */
#region Using directives
using System.Runtime.Serialization;

#endregion Using directives

namespace QuaveRen.Server.Remoting.Storage
{
    [DataContract(Namespace = @"http://www.datadynamics.com/quaveren.server/storage")]
    public class TemporaryDescription : Description
	{
	}
}
