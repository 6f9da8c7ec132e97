/*
 * Holds a procedure parameter's name and data type, and whether it has a default and is supported.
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
