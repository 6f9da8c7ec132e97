/*
 * Builds Verbose entry and exit messages that name a method, its arguments and the type's full
 * name, e.g. "Invoking CreateToken(bob, *, <null>) operation of" followed by the type. A null
 * argument prints as "<null>".
 */
using System;
using System.Linq;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics
{
	internal sealed class MethodTraceBlock : TraceBlock
	{
		const string DefaultFormatIn = "Invoking {0}({1}) operation of {2}.";
		const string DefaultFormatOut = "Returning from '{0}' operation of {1}.";

		public MethodTraceBlock(DiagContext diagContext, Type type, string method, params object[] args)
			: base(
				diagContext,
				string.Format(DefaultFormatIn, method, args == null ? "" : string.Join(", ", args.Select(x => x == null ? "<null>" : Convert.ToString(x)).ToArray()), type.FullName),
				string.Format(DefaultFormatOut, method, type.FullName)
			)
		{ }
	}
}
