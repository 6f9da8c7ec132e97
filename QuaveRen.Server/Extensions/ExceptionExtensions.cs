using System;
using System.Resources;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Errors;

namespace QuaveRen.Server.Extensions
{
    /// <summary>
    ///     Fault details extension methods.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        ///     String constant of message id.
        /// </summary>
        private const string MessageIdKey = "MessageId";

        /// <summary>
        ///     String constant of message inserts.
        /// </summary>
        private const string InsertsIdKey = "Inserts";

        /// <summary>
        ///     Associates a localized message string with the current exception.
        /// </summary>
        /// <remarks>
        ///     To be localized, a message must be represented by a string resource.
        /// </remarks>
        /// <param name="exception">The current exception.</param>
        /// <param name="messageId">The message identifier (ID).</param>
        /// <param name="inserts">The insert strings (values).</param>
        /// <returns>Returns the current exception.</returns>
        public static Exception AddLocalizedMessage(this Exception exception, string messageId, params object[] inserts)
        {
            // A null exception is passed through unchanged, so the call can still be chained.
            if (exception != null)
            {
                // Only asserts, then goes on; a repeated call overwrites the message id, and with
                // no inserts it drops the earlier ones.
                DiagContext.Global.Assert(!exception.Data.Contains(MessageIdKey) && !exception.Data.Contains(InsertsIdKey),
                    "Message id or inserts already exist, probably trying to add localized message twice.");

                exception.Data[MessageIdKey] = messageId;
                // A null or empty inserts array stores no inserts, so the message is later
                // returned without formatting.
                if (inserts != null && inserts.Length > 0)
                {
                    exception.Data[InsertsIdKey] = inserts;
                }
                else
                {
                    // remove when present
                    if (exception.Data.Contains(InsertsIdKey))
                    {
                        exception.Data.Remove(InsertsIdKey);
                    }
                }
            }

            return exception;
        }

        /// <summary>
        ///     Gets the localized message associated with the current exception.
        /// </summary>
        /// <param name="exception">The current exception.</param>
        /// <param name="resourceManager">
        ///     The resource manager containing the resource message strings.
        ///     To customize string resources for a project, pass your custom resource manager to this method.
        /// </param>
        /// <returns>Returns the message string.</returns>
        public static string GetLocalizedMessage(this Exception exception, ResourceManager resourceManager)
        {
            if (exception == null)
            {
                return null;
            }

            // check whether we have an error code
            var arsException = exception as ArsException;
            if (arsException != null)
            {
                var errorCodeId = arsException.ErrorCode;
                // An ArsException error code found in the resources wins over any message id
                // stored in Data.
                if (errorCodeId != null && resourceManager != null)
                {
                    var errorMessage = resourceManager.GetString(errorCodeId);
                    if (errorMessage != null)
                    {
                        return errorMessage;
                    }
                }
            }

            if (exception.Data.Contains(MessageIdKey))
            {
                // The cast throws if something other than a string was stored under this key, for
                // example through AddData.
                string messageId = (string)exception.Data[MessageIdKey];
                if (messageId != null && resourceManager != null)
                {
                    var resourceString = resourceManager.GetString(messageId);
                    if (resourceString != null)
                    {
                        if (exception.Data.Contains(InsertsIdKey))
                        {
                            // Inserts are stored as the params array, so this cast matches what
                            // AddLocalizedMessage writes; AddData with the same key could store
                            // another type.
                            object[] inserts = (object[])exception.Data[InsertsIdKey];
                            if (inserts != null && inserts.Length > 0)
                            {
                                // A null provider formats with the current culture; for example
                                // "{0} not found" with inserts ["Report1"] gives "Report1 not
                                // found".
                                return string.Format(null, resourceString, inserts);
                            }
                        }
                        // A resource string with no inserts is returned as is, so its braces are
                        // never read as placeholders.
                        return resourceString;
                    }
                }
            }

            // either no message id or resource manager or resource string, fallback to English exception message.
            return exception.Message;
        }

        /// <summary>
        ///     Adds the key and associated value to the current exception's data dictionary and returns it.
        /// </summary>
        /// <typeparam name="T">The exception data type.</typeparam>
        /// <param name="exception">The current exception.</param>
        /// <param name="key">The data key.</param>
        /// <param name="value">The associated data.</param>
        /// <returns>Returns the exception with the updated data dictionary.</returns>
        public static T AddData<T>(this T exception, string key, object value) where T : Exception
        {
            // Overwrites any existing value under the key and throws if the exception is null; the
            // generic return keeps the caller's exception type for chaining.
            exception.Data[key] = value;
            return exception;
        }
    }
}
