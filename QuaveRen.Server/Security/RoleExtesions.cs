/*
 * Converts a role sequence to a Base64 string and back, storing a 32-bit count followed by each
 * role name as a length-prefixed UTF-8 string; deserializing rebuilds roles from their names
 * alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuaveRen.Server.Security.Domain;

namespace QuaveRen.Server.Security
{
    public static class RoleExtesions
    {
        public static string SerializeRoles(this IEnumerable<IRole> roles)
        {
            // A null or empty sequence gives an empty string, which DeserializeRoles turns back
            // into an empty sequence.
            if (roles == null || !roles.Any())
            {
                return string.Empty;
            }
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms, Encoding.UTF8);
            // The count goes first so the reader knows how many names follow; the sequence is
            // enumerated twice, so it must yield the same items both times.
            bw.Write(roles.Count());
            foreach (var role in roles)
            {
                bw.Write(role.Name);
            }
            ms.Flush();
            ms.Close();
            return Convert.ToBase64String(ms.ToArray());
        }

        public static IEnumerable<IRole> DeserializeRoles(this string roles)
        {
            if (string.IsNullOrEmpty(roles))
            {
                return Enumerable.Empty<IRole>();
            }
            // Input that is not valid Base64 makes FromBase64String throw a FormatException.
            var br = new BinaryReader(new MemoryStream(Convert.FromBase64String(roles)), Encoding.UTF8);
            var list = new List<Role>();
            var count = br.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                list.Add(new Role(br.ReadString()));
            }
            return list;
        }
    }
}
