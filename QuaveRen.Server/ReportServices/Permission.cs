using QuaveRen.Server.Security;

namespace QuaveRen.Server.ReportServices
{
    /// <summary>
    /// The permission bits of the description contracts (ItemDescription.Permissions is a byte of
    /// <see cref="Permissions"/> flags).
    /// </summary>
    internal static class Permission
    {
        public const byte ChangePermission = (byte)Permissions.ChangePermission;
    }
}
