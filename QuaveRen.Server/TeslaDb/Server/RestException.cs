/*
 * An exception that ends a REST request with an HTTP status code; the one-argument form builds a
 * message naming that status.
 */
using System;

namespace TeslaDb.Server
{
    /// <summary>Ends a REST request with the given HTTP status.</summary>
    [Serializable]
    public class RestException : Exception
    {
        public RestException(int statusCode) : this(statusCode, string.Format("The request failed with status {0}.", statusCode))
        {
        }

        public RestException(int statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
