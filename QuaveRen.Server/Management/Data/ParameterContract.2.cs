/*
 * Holds one procedure parameter's name, CLR type, default flag and whether it is supported.
 */
using System;
namespace QuaveRen.Server.Management.Data
{
    internal sealed class ParameterContract
    {
        public string Name { get; set; }

        public Type DataType { get; set; }

        public bool HasDefault { get; set; }
        
        public bool IsSupported { get; set; }
    }
}
