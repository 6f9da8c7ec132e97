using System;

namespace TeslaDb.Common
{
    /// <summary>
    /// The operations an access control entry or a role permission grants. Bits the store does not
    /// name are kept as given, so callers may use their own.
    /// </summary>
    [Flags]
    public enum Operations
    {
        None = 0,
        Read = 1,
        Write = 2,
        Create = 4,
        Remove = 8,
        ReadPermissions = 16,
        WritePermissions = 32,
        Alter = 64,
        Load = 128,
        Query = 256,
        Select = 512,
        Save = 1024,
        /// <summary>Reading, under the name some callers use.</summary>
        View = Read,
        All = ~0
    }

    /// <summary>The state of a stored document.</summary>
    public enum DocumentStatus
    {
        /// <summary>A stored, usable document.</summary>
        Available = 0,
        /// <summary>A document whose content is current; its checks are skipped.</summary>
        UpToDate = 1
    }

    public enum RoleType
    {
        /// <summary>A role an administrator manages.</summary>
        Standard = 0,
        /// <summary>The personal role of one user ("user$" plus the user name).</summary>
        User = 1,
        /// <summary>A role the server keeps for its own use.</summary>
        Internal = 2
    }
}
