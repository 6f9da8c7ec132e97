namespace QuaveRen.Server.Caching
{
    /// <summary>
    /// Constants for well-known mime-types.
    /// </summary>
    public class MimeType
    {
        /// <summary>
        /// Specifies an unknown mime-type.
        /// </summary>
        public const string Unknown = "unknown";
    }
}
