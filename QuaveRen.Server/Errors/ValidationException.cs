/*
 * Exception carrying a ValidationResult, built either from an existing result or from a single
 * message.
 */
using System;

namespace QuaveRen.Server.Errors
{
    /// <summary>
    /// Represents the validation error exception
    /// </summary>
    [Serializable]
    public sealed class ValidationException : Exception
    {
        /// <summary>
        /// The errors are joined with a literal backslash-n pair, not a newline. A null result
        /// throws before Result is assigned.
        /// </summary>
        public ValidationException(ValidationResult validationResult) : base(string.Join("\\n", validationResult.Errors))
        {
            Result = validationResult;
        }

        public ValidationException(string message) : base(message)
        {
            Result = ValidationResult.FatalError(new[] { message });
        }

        public ValidationResult Result { get; }
    }
}
