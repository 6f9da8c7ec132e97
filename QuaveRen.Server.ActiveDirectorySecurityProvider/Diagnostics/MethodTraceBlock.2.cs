/*
 * Builds the entry and exit messages of a Verbose TraceBlock for a method call, including its
 * arguments. For example, method "Find" on type Ns.Users with args ("a", null) logs "Invoking
 * Find(a, <null>) operation of Ns.Users.", and a null args array gives empty parentheses.
 */
using System;
using System.Linq;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider.Diagnostics
{
    internal sealed class MethodTraceBlock : TraceBlock
    {
        private const string DefaultFormatIn = "Invoking {0}({1}) operation of {2}.";
        private const string DefaultFormatOut = "Returning from '{0}' operation of {1}.";
        public MethodTraceBlock(DiagContext diagContext, Type type, string method, params object[] args)
            : base(diagContext
                , string.Format(DefaultFormatIn, method
                        , (args == null) 
                            ? "" 
                            : string.Join(", ", (from x in args
                                                 select (x == null) ? "<null>" : Convert.ToString(x)).ToArray())
                        , type.FullName)
                , string.Format(DefaultFormatOut, method, type.FullName))
        {
        }
    }
}
