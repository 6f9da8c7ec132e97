/*
 * Defines four schedule visibility levels; every later name is an alias of Public, Role or
 * Private.
 */
namespace QuaveRen.Server.Scheduling
{
    public enum ScheduleSecurity
    {
        Public,
        Role,
        Private,
        UseReportResources,
        NoFilter = Public,
        FilterInCollection = Role,
        ConstraintToUser = Private,
        PublicAccess = Public,
        RoleAccess = Role,
        PrivateSharing = Private
    }
}
