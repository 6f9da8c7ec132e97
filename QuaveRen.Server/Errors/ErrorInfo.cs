/*
 * Immutable, serializable error description: an error code, an argument array and a fatal flag,
 * all set once by the constructor; the array is stored as passed.
 */
using System;

namespace QuaveRen.Server.Errors
{
    /// <summary>
    /// Represents the error data structure
    /// </summary>
    [Serializable]
    public sealed class ErrorInfo
    {
        public string ErrorCode { get; }

        public object[] Parameters { get; }

        public bool IsFatal { get; }

        public ErrorInfo(string errorCode, object[] parameters, bool isFatal)
        {
            ErrorCode = errorCode;
            Parameters = parameters;
            IsFatal = isFatal;
        }
    }
}
