/*
 * Strong-name helpers: IsStrongNamed checks for a non-empty public key, and GetStrongName turns
 * that key, the simple name and the version into a StrongName.
 */
namespace QuaveRen.Server.Runner
{
    using System;
    using System.Reflection;
    using System.Security.Permissions;
    using System.Security.Policy;

    internal static class AssemblyExtensions
    {
        public static StrongName GetStrongName(this Assembly assembly)
        {
            // Throws ArgumentException when the public key is null or empty.
            if (!IsStrongNamed(assembly))
            {
                throw new ArgumentException(@"Assembly is not strong named", "assembly");
            }

            var name = assembly.GetName();
            var blob = new StrongNamePublicKeyBlob(name.GetPublicKey());
            return new StrongName(blob, name.Name, name.Version);
        }

        public static bool IsStrongNamed(this Assembly assembly)
        {
            var name = assembly.GetName();
            byte[] publicKey = name.GetPublicKey();
            return publicKey != null && publicKey.Length > 0;
        }
    }
}
