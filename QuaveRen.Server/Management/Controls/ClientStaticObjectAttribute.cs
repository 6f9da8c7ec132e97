/*
 * Attribute for classes and enums that pairs a client-side namespace with an object name; both are
 * stored as given and exposed read-only.
 */
using System;

namespace QuaveRen.Server.Management.Controls
{
	[global::System.AttributeUsage (AttributeTargets.Enum | AttributeTargets.Class)]
	public sealed class ClientStaticObjectAttribute : Attribute
	{
		private readonly string _name;
		private readonly string _ns;
		public ClientStaticObjectAttribute(string ns, string name)
		{
			_name = name;
			_ns = ns;
		}

		public string Name
		{
			get { return _name; }
		}

		public string Namespace
		{
			get { return _ns; }
		}
	}
}
