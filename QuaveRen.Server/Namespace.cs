namespace QuaveRen.Server
{
    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads but not writes.</threadsafety></remarks>
    public static class Namespace
    {
        /// <summary>
        /// XML namespace shared by every data contract here; changing it breaks the wire format.
        /// </summary>
        public const string Ars = "http://schemas.datadynamics.com/quaverenserver";
    }
}
