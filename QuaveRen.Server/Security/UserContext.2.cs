namespace QuaveRen.Server.Security
{
    /// <summary>
    /// Provides access to some environment settings linked with user.
    /// </summary>
    /// <remarks><threadsafety>Instances of this class are safe for concurrent reads.</threadsafety></remarks>
    public abstract class UserContext
    {
        /// <summary>
        /// Gets all keys for contextual information.
        /// </summary>
        public abstract string[] Keys { get; }

        /// <summary>
        /// Gets the value for the specified key.
        /// </summary>
        /// <param name="key">The key of contextual information.</param>
        /// <returns>The contextual information if found, unspecified behavior otherwise.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        public abstract string GetValue(string key);

        /// <summary>
        /// Gets the values for the specified key.
        /// </summary>
        /// <param name="key">The key of contextual information.</param>
        /// <returns>The contextual information if found, unspecified behavior otherwise.</returns>
        /// <exception cref="System.ArgumentNullException"><paramref name="key"/> is <see langword="null"/>.</exception>
        public abstract string[] GetValues(string key);

        /// <summary>
        /// Gets the value for the specified key.
        /// </summary>
        public string this[string key] { get { return GetValue(key); } }
    }
}
