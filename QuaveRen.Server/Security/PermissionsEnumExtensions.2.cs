/*
 * Maps between operation flags and permission flags: Select, Load or Query give Read, Save gives
 * Write and Alter gives Admin, and the reverse expands each permission back. The round trip
 * widens: Load alone becomes Read, then Select|Load|Query. Operation bits outside these five are
 * dropped, and None maps to None.
 */
using System.Diagnostics.CodeAnalysis;
using TeslaDb.Common;

namespace QuaveRen.Server.Security
{
    public static class PermissionsEnumExtensions
    {
        public static Permissions ToPermissions(this Operations ops)
        {
            Permissions perm = Permissions.None;
            if ((ops & (Operations.Select | Operations.Load | Operations.Query)) != 0)
                perm |= Permissions.Read;
            if ((ops & Operations.Save) != 0)
                perm |= Permissions.Write;
            if ((ops & Operations.Alter) != 0)
                perm |= Permissions.Admin;
            return perm;
        }

        public static Operations ToOperations(this Permissions perm)
        {
            Operations ops = Operations.None;
            if ((perm & Permissions.Read) != 0)
                ops |= Operations.Select | Operations.Load | Operations.Query;
            if ((perm & Permissions.Write) != 0)
                ops |= Operations.Save;
            if ((perm & Permissions.Admin) != 0)
                ops |= Operations.Alter;
            return ops;
        }
    }
}
