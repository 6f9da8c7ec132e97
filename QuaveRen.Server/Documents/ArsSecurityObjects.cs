/*
 * Holds one security object name as a constant string, "assign_system_tags".
 */
namespace QuaveRen.Server.Documents
{
    public static class ArsSecurityObjects
    {
        public const string AllowAssignSystemTags = "assign_system_tags";
    }
}
