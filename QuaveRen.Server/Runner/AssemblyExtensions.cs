using System;
using System.Reflection;

namespace QuaveRen.Server.Runner
{
    internal static class AssemblyExtensions
    {
        /// <summary>
        /// Builds StrongName evidence from the public key, simple name and version.
        /// </summary>
        public static System.Security.Policy.StrongName GetStrongName(this Assembly assembly)
        {
            // An assembly without a strong name (this build, the report-engine stand-in) gets an
            // empty key, so a full-trust entry made from it matches no signed assembly.
            var assemblyName = assembly.GetName();
            var strongNameBlob = new System.Security.Permissions.StrongNamePublicKeyBlob(assemblyName.GetPublicKey() ?? new byte[0]);
            return new System.Security.Policy.StrongName(strongNameBlob, assemblyName.Name, assemblyName.Version);
        }

        /// <summary>
        /// A null or zero-length public key both mean the assembly is not strong named.
        /// </summary>
        public static bool IsStrongNamed(this Assembly assembly)
        {
            var publicKey = assembly.GetName().GetPublicKey();
            return publicKey != null && publicKey.Length > 0;
        }
    }
}
