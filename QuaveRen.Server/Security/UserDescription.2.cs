namespace QuaveRen.Server.Security
{
    /// <remarks>This type is not thread-safe, concurrent writes/reads to any instance should be eliminated.</remarks>
    public struct UserDescription
    {
        /// <summary>
        /// A mutable struct, so copies are independent; setting a property on a copy leaves the
        /// original unchanged.
        /// </summary>
        public string FriendlyUserName {
            get;
            set;
        }

        public string Email {
            get;
            set;
        }

        public string Key {
            get;
            set;
        }
    }
}
