/*
 * Collects validation outcomes. ValidationResult keeps formatted error texts and warning texts in
 * separate lists, plus ErrorInfo entries that hold the code and raw inserts for both. Results can
 * be merged, cloned, or built as fatal results from messages, from a resource, or from an
 * exception. ValidationException wraps a result so it can be thrown: its message comes from the
 * result's errors, and a result built from a resource also passes on its resource name and
 * inserts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Resources;
using System.Linq;
using QuaveRen.Server.Extensions;

namespace QuaveRen.Server.Errors
{
    [Serializable]
    public sealed class ErrorInfo
    {
        public string ErrorCode { get; private set; }

        public object[] Parameters { get; private set; }

        public bool IsFatal { get; private set; }

        /// <summary>
        /// IsFatal is true for entries added by AddError and false for those added by AddWarning;
        /// Parameters keeps the inserts unformatted.
        /// </summary>
        public ErrorInfo(string errorCode, object[] parameters, bool isFatal)
        {
            ErrorCode = errorCode;
            Parameters = parameters;
            IsFatal = isFatal;
        }
    }

    [Serializable]
    public sealed class ValidationResult
    {
        private readonly List<string> _warnings = new List<string>();
        private readonly List<string> _errors = new List<string>();
        private readonly List<ErrorInfo> _errorsInfo = new List<ErrorInfo>();

        /// <summary>
        /// Builds a new instance on each access, so callers that add to it never affect one
        /// another.
        /// </summary>
        public static ValidationResult Success
        {
            get { return new ValidationResult(); }
        }

        /// <summary>
        /// Returns the live list, so adding to it changes this result directly; RestErrorHandler
        /// fills results this way.
        /// </summary>
        public List<string> Warnings
        {
            get { return _warnings; }
        }

        public List<string> Errors
        {
            get { return _errors; }
        }

        /// <summary>
        /// Set by the FatalError factories and by MergeWith; AddError and AddWarning leave it
        /// unchanged.
        /// </summary>
        public bool HasFatalErrors { get; set; }

        /// <summary>
        /// The resource name and inserts of the message, for a result made from a resource, so
        /// that a ValidationException can carry the message localized.
        /// </summary>
        internal string MessageResourceName { get; private set; }

        /// <summary>
        /// Null unless the result was built by the ResourceManager overload of FatalError; Clone
        /// and MergeWith do not copy it.
        /// </summary>
        internal object[] MessageInserts { get; private set; }

        public List<ErrorInfo> ErrorsInfo
        {
            get { return _errorsInfo; }
        }

        /// <summary>
        /// Appends the other result's lists to this one's, and the fatal flag becomes true if
        /// either side had it set.
        /// </summary>
        public void MergeWith(ValidationResult result)
        {
            _errors.AddRange(result.Errors);
            _warnings.AddRange(result.Warnings);
            _errorsInfo.AddRange(result.ErrorsInfo);

            HasFatalErrors = HasFatalErrors || result.HasFatalErrors;
        }

        public void AddError(string error, string errorCode, params object[] parameters)
        {
            // Formats only when inserts are given, so a message with braces and no inserts is kept
            // as written. Example: AddError("Field {0} is empty", "E1", "Name") adds the text
            // "Field Name is empty" and ErrorInfo("E1", ["Name"], true).
            if (parameters != null && parameters.Length > 0)
            {
                error = string.Format(error, parameters);
            }

            Errors.Add(error);
            ErrorsInfo.Add(new ErrorInfo(errorCode, parameters, true));
        }

        public void AddWarning(string warning, string warningCode, params object[] parameters)
        {
            if (parameters != null && parameters.Length > 0)
            {
                warning = string.Format(warning, parameters);
            }

            Warnings.Add(warning);
            ErrorsInfo.Add(new ErrorInfo(warningCode, parameters, false));
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Bug in tool, checked")]
        public ValidationResult Clone()
        {
            var clone = new ValidationResult();
            clone._errors.AddRange(_errors);
            clone._warnings.AddRange(_warnings);
            clone._errorsInfo.AddRange(_errorsInfo);
            clone.HasFatalErrors = HasFatalErrors;
            return clone;
        }

        /// <summary>
        /// Adds the messages as given and adds no ErrorsInfo entries.
        /// </summary>
        public static ValidationResult FatalError(params string[] messages)
        {
            var result = new ValidationResult { HasFatalErrors = true };
            result.Errors.AddRange(messages);
            return result;
        } 
        
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Check is done inside")]
        public static ValidationResult FatalError(ResourceManager resourceManager, string errorCode, params object[] parameters)
        {
            // The error code is also the resource name: the text is looked up by it and then
            // formatted with the inserts by the overload below.
            var result = FatalError(resourceManager.GetString(errorCode), errorCode, parameters);
            result.MessageResourceName = errorCode;
            result.MessageInserts = parameters;
            return result;
        }

        /// <summary>
        /// A fatal result from an exception: the messages in its data ("Errors", else "Error"),
        /// else its message.
        /// </summary>
        public static ValidationResult FromException(Exception exception)
        {
            // Example: if Data["Errors"] holds new[] { "a", "b" }, the result has two errors; that
            // entry must be an IEnumerable<string>, or the cast throws.
            if (exception.Data.Contains("Errors"))
            {
                return FatalError(((IEnumerable<string>)exception.Data["Errors"]).ToArray());
            }
            if (exception.Data.Contains("Error"))
            {
                return FatalError(exception.Data["Error"].ToString());
            }
            return FatalError(exception.Message);
        }

        /// <summary>
        /// Unlike AddError, this always runs string.Format, even with no inserts, so braces in the
        /// message must match inserts or be escaped.
        /// </summary>
        public static ValidationResult FatalError(string message, string errorCode, params object[] parameters)
        {
            return new ValidationResult
            {
                HasFatalErrors = true,
                Errors = { string.Format(message, parameters) },
                ErrorsInfo = { new ErrorInfo(errorCode, parameters, true) }
            };
        }
    }
    
    [Serializable]
    public sealed class ValidationException : Exception
    {
        /// <summary>
        /// The joined error texts become the exception message; Result keeps the whole result,
        /// warnings and codes included.
        /// </summary>
        public ValidationException(ValidationResult validationResult) : base(string.Join("\\n", validationResult.Errors))
        {
            Result = validationResult;
            if (validationResult.MessageResourceName != null)
            {
                // Only results built from a resource have a resource name, so only they pass their
                // resource name and inserts to AddLocalizedMessage.
                this.AddLocalizedMessage(validationResult.MessageResourceName, validationResult.MessageInserts);
            }
        }

        public ValidationException(string message) : base(message)
        {
            // Result gets the message as its only error, HasFatalErrors set and no ErrorsInfo
            // entry.
            Result = ValidationResult.FatalError(message);
        }

        public ValidationResult Result { get; private set; }
    }
}
