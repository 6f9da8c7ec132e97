/*
 * Handles ASP.NET client callbacks by reading a JSON request, handing it to the subclass's
 * DoCallbackAction, and keeping the outcome in a per-instance result that GetCallbackResult later
 * turns back into JSON. RaiseCallbackEvent must run before GetCallbackResult, as the page callback
 * cycle does, because the second only reads what the first stored. Failures become a fail result
 * whose message chains localized texts from the exception and its inner exceptions. Authentication
 * failures are the exception: they sign the user out and move the request to the login page.
 * Static helpers let subclasses read named arguments from a request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Text;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using QuaveRen.Server.Errors;
using QuaveRen.Server.Management.Controls.CallbackContract;
using QuaveRen.Server.Management.Resources;

namespace QuaveRen.Server.Management.Controls
{
    public abstract class CallbackableControl : ClientControl, ICallbackEventHandler
    {
        private CallbackResult _callbackResult;

        #region ICallbackEventHandler Members

        /// <summary>
        /// Runs only during a callback; outside one, the previously stored result is left as it is.
        /// </summary>
        public void RaiseCallbackEvent(string callbackRequestArgument)
        {
            if (Page == null || !Page.IsCallback)
                return;

            // Cleared first, so a failure before the request is read is reported under the unknown
            // command name rather than with a stale result.
            _callbackResult = null;
            try
            {
                var serializer = new DataContractJsonSerializer(typeof (CallbackRequest));
                CallbackRequest request;
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(callbackRequestArgument), false))
                {
                    request = (CallbackRequest) serializer.ReadObject(stream);
                }

                // A JSON body of null deserializes to no object, and this turns that case into a
                // fail result.
                if (request == null)
                    throw new Exception("Request can not be deserialized.");

                // Status is set to success before the action runs; the catch block flips it to
                // fail if the action throws.
                _callbackResult = new CallbackResult
                                      {
                                          CommandName = request.CommandName,
                                          Status = CallbackStatus.Success
                                      };

                _callbackResult.Data = DoCallbackAction(request);
            }
            catch (Exception ex)
            {
                // Only the exception itself and its direct inner exception are checked; deeper
                // nesting falls through to a normal fail result.
                if (ex is AuthenticationException || ex.InnerException is AuthenticationException)
                {
                    FormsAuthentication.SignOut();
                    Context.Server.TransferRequest(FormsAuthentication.LoginUrl);
                    return;
                }

                // Null here means the request never parsed, so the command name is unknown.
                if (_callbackResult == null)
                {
                    _callbackResult = new CallbackResult {CommandName = CallbackResult.UnknownCommand};
                }
                _callbackResult.Data = SerializeException(ex);
                _callbackResult.Status = CallbackStatus.Fail;
            }
        }

        /// <summary>
        /// Serializes whatever RaiseCallbackEvent stored for this instance.
        /// </summary>
        public string GetCallbackResult()
        {
            return ToJson(_callbackResult);
        }

        /// <summary>
        /// The known types from CallbackResult are passed so payload values of registered types can
        /// be written.
        /// </summary>
        protected virtual string ToJson(object result)
        {
            var serializer = new DataContractJsonSerializer(typeof (CallbackResult), CallbackResult.KnownTypes);
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, _callbackResult);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        #endregion

        internal abstract SuccessCallbackData DoCallbackAction(CallbackRequest request);

        internal static string GetRequestArgument(CallbackRequest request, string key)
        {
            return GetRequestArgument(request, key, true);
        }

        internal static string GetRequestArgumentIfAny(CallbackRequest request, string key)
        {
            return GetRequestArgument(request, key, false);
        }

        /// <summary>
        /// A missing required key throws RequestArgumentNotFoundException naming the command and
        /// key; a missing optional key returns null.
        /// </summary>
        private static string GetRequestArgument(CallbackRequest request, string key, bool required)
        {
            string value;
            if (!request.CommandArgs.TryGetValue(key, out value))
                if (required)
                {
                    var message = string.Format("Command '{0}' requires an argument '{1}' which has not been provided.", request.CommandName, key);
                    throw new RequestArgumentNotFoundException(message);
                }
            return value;
        }

        /// <summary>
        /// Extra entries carried by a FailWithDataException are copied into the payload values
        /// alongside the message.
        /// </summary>
        private static FailCallbackData SerializeException(Exception ex)
        {
            var result = new FailCallbackData {ErrorMessage = GetErrorMessage(ex)};
            var dataException = ex as FailWithDataException;
            if (dataException != null && dataException.FailData != null)
            {
                foreach (var kv in dataException.FailData)
                {
                    result.Values.Add(kv.Key, kv.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Walks the exception and each inner exception, writing one localized message per line; an
        /// exception wrapping one inner exception gives two lines, outer first.
        /// </summary>
        private static string GetErrorMessage(Exception ex)
        {
            var isFirst = true;
            var message = new StringBuilder();
            while (ex != null)
            {
                if (!isFirst)
                {
                    message.AppendLine();
                }

                message.Append(GetLocalizedMessage(ex, SR.ResourceManager));
                ex = ex.InnerException;
                isFirst = false;
            }

            return message.ToString();
        }

        /// <summary>
        /// Picks a message in this order: the resource text for an ArsException error code, then
        /// the formatted resource texts of a ValidationException's error entries, then the plain
        /// exception message.
        /// </summary>
        private static string GetLocalizedMessage(Exception exception, System.Resources.ResourceManager resourceManager)
        {
            if (resourceManager == null)
            {
                return exception.Message;
            }

            var arsException = exception as ArsException;
            if (arsException != null)
            {
                // An error code with no resource entry falls through to the later checks.
                if (!string.IsNullOrEmpty(arsException.ErrorCode))
                {
                    var localized = resourceManager.GetString(arsException.ErrorCode);
                    if (localized != null)
                    {
                        return localized;
                    }
                }
            }

            var validationException = exception as ValidationException;
            var strList = new List<string>();
            if (validationException != null)
            {
                var validationResult = validationException.Result;
                if (validationResult != null && validationResult.ErrorsInfo.Count > 0)
                {
                    foreach (var errorInfo in validationResult.ErrorsInfo)
                    {
                        if (!string.IsNullOrEmpty(errorInfo.ErrorCode))
                        {
                            var localized = resourceManager.GetString(errorInfo.ErrorCode);
                            if (localized != null)
                            {
                                // Parameters fill the resource text's placeholders: a text
                                // containing {0} with parameter 5 yields that text with 5 in its
                                // place.
                                if (errorInfo.Parameters == null || errorInfo.Parameters.Length == 0)
                                {
                                    strList.Add(localized);
                                }
                                else
                                {
                                    strList.Add(string.Format(localized, errorInfo.Parameters));
                                }
                            }
                        }
                    }
                }
            }

            if (strList.Count > 0)
            {
                // Entries are joined with the two characters backslash and n, not with a newline.
                return string.Join("\\n", strList);
            }

            return exception.Message;
        }
    }
}
