using QuaveRen.Server.Extensibility;

namespace QuaveRen.Server.Documents
{
    /// <summary>
    /// A user of the built-in security provider.
    /// </summary>
    public sealed class User : Document
    {
        public string Email { get; set; }

        /// <summary>
        /// The password in the form the security provider keeps it.
        /// </summary>
        public string Password { get; set; }

        public string[] Roles { get; set; }
    }
}
