using System;

namespace QuaveRen.Server.ActiveDirectorySecurityProvider
{
    /// <summary>
    /// The exception that is thrown if provider encountered an unexpected error.
    /// </summary>
    public sealed class ProviderException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderException"/> class.
        /// </summary>
        /// <param name="message">A <see cref="string"/> that describes the exception.</param>
        public ProviderException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderException"/> class.
        /// </summary>
        /// <param name="message">A <see cref="string"/> that describes the exception.</param>
        /// <param name="innerException">An inner exception.</param>
        public ProviderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
