/*
 * A serializable server exception that carries an error code and the arguments of its message, so
 * a client can build the text in its own language. Serialization writes the code and the arguments
 * next to the base exception's data, and the protected constructor reads them back under the same
 * names.
 */
using System;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Errors
{
    /// <summary>
    /// A server error that carries an error code (see <see cref="ErrorCodes"/>) and the parameters
    /// of its message, so clients can show it in their own language.
    /// </summary>
    [Serializable]
    public class ArsException : Exception
    {
        public ArsException(string errorCode, string message, params object[] parameters)
            : base(message)
        {
            ErrorCode = errorCode;
            // When parameters is null, for example when one explicit null is passed, an empty
            // array is stored, so Parameters is never null after this constructor.
            Parameters = parameters ?? new object[0];
        }

        protected ArsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ErrorCode = info.GetString(nameof(ErrorCode));
            // These names must match what GetObjectData adds, or the read fails.
            Parameters = (object[])info.GetValue(nameof(Parameters), typeof(object[]));
        }

        public string ErrorCode { get; private set; }

        public object[] Parameters { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ErrorCode), ErrorCode);
            info.AddValue(nameof(Parameters), Parameters, typeof(object[]));
        }

        /// <summary>
        /// Both factories use a fixed code and an English message with no arguments, so Parameters
        /// is empty.
        /// </summary>
        public static ArsException InvalidLicenseException()
        {
            return new ArsException(QuaveRen.Server.ErrorCodes.InvalidLicense, "The server has no valid license.");
        }

        public static ArsException ExpiredLicenseException()
        {
            return new ArsException(QuaveRen.Server.ErrorCodes.LicenseExpired, "The license of the server has expired.");
        }
    }
}
