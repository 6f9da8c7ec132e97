using TeslaDb.Common;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// The root tag of a role.
    /// </summary>
    public sealed class RoleRootTag
    {
        public string Role { get; set; }

        public DocumentId RootTagId { get; set; }
    }
}
