using System;

namespace QuaveRen.Server.Storage
{

    /// <summary>
    /// Defines a unique key for a temporary file.
    /// </summary>
    public struct TempKey
    {
        public TempKey(string primaryId, string name)
        {
            // Only the enclosing id is required; an empty one throws ArgumentNullException just as
            // null does.
            if (string.IsNullOrEmpty(primaryId))
                throw new ArgumentNullException(nameof(primaryId));

            PrimaryId = primaryId;
            
            // The file name is not validated and may be null.
            Name = name;
        }

        /// <summary>
        /// The randomly generated id enclosing the owner entity name and id, such as report, model, etc.
        /// </summary>
        public readonly string PrimaryId;

        /// <summary>
        /// The name of the file stored in temporary storage.
        /// </summary>
        public readonly string Name;
    }
}
