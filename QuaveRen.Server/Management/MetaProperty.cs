/*
 * Holds the names of the creation and modification metadata properties as string constants.
 */
namespace QuaveRen.Server.Management
{
    internal static class MetaProperty
    {
        public const string Created = "Created";
        public const string CreatedBy = "CreatedBy";
        public const string Modified = "Modified";
        public const string ModifiedBy = "ModifiedBy";
    }
}
