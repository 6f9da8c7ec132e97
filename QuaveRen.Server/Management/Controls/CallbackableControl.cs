/*
 * Runs a JSON command protocol over ASP.NET client callbacks. ASP.NET calls RaiseCallbackEvent and
 * then GetCallbackResult, and the two share _callbackResult. RaiseCallbackEvent parses a
 * CallbackRequest from the argument, passes it to the subclass's DoCallbackAction and stores a
 * Success result. Any exception becomes a Fail result holding a localized message chain and
 * optional key/value data. An authentication failure instead signs the user out and transfers to
 * the login page.
 */
using QuaveRen.Server.Errors;
using QuaveRen.Server.Management.Controls.CallbackContract;
using QuaveRen.Server.Management.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Text;
using System.Web.Security;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
	/// <summary>
	/// Provides multi-command callback mechanism.
	/// </summary>
	public abstract class CallbackableControl : ClientControl, ICallbackEventHandler
	{
		/// <summary>
		/// Set by RaiseCallbackEvent and read by GetCallbackResult within the same callback
		/// request.
		/// </summary>
		private CallbackResult _callbackResult;

		#region Callback event handling

		/// <summary>
		/// Implemented by subclasses. Throwing FailWithDataException attaches values to the fail
		/// result, and AuthenticationException ends the session.
		/// </summary>
		internal abstract SuccessCallbackData DoCallbackAction(CallbackRequest request);

		/// <summary>
		/// Handles callback event.
		/// </summary>
		/// <param name="callbackRequestArgument"></param>
		public void RaiseCallbackEvent(string callbackRequestArgument)
		{
			// Outside a callback the stored result is left as it was.
			if (Page == null || !Page.IsCallback)
				return;

			try
			{
                // Cleared first so a failure before the command name is known is reported as
                // UnknownCommand, not with a leftover result.
                _callbackResult = null;

				var requestSerializer = new DataContractJsonSerializer(typeof(CallbackRequest));
				CallbackRequest request;
				using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(callbackRequestArgument), writable: false))
				{
					request = (CallbackRequest)requestSerializer.ReadObject(stream);
				}

				// Safety check.
				if (request == null)
				{
					// Turns a null deserialization into an ordinary failure handled by the catch
					// below.
					throw new Exception("Request can not be deserialized.");
				}

				// Execute command.
				_callbackResult = new CallbackResult { CommandName = request.CommandName, Status = CallbackStatus.Success };

				// The result already exists here, so if the command throws, the fail result keeps
				// the request's command name.
				_callbackResult.Data = DoCallbackAction(request);
			}
			catch (Exception ex)
			{
				// auth failure
				if (ex is AuthenticationException || ex.InnerException is AuthenticationException)
				{
					// Only the exception and its direct inner exception are tested. An
					// AuthenticationException nested deeper produces a normal fail result instead.
					FormsAuthentication.SignOut();
					Context.Server.TransferRequest(FormsAuthentication.LoginUrl);
					return;
				}

				// Null only when the failure came before the request was read, for example when
				// the JSON could not be parsed.
				if (_callbackResult == null)
				{
					_callbackResult = new CallbackResult { CommandName = CallbackResult.UnknownCommand };
				}

				// Whatever Data the command set is replaced with the failure details.
				_callbackResult.Data = SerializeException(ex);
				_callbackResult.Status = CallbackStatus.Fail;
			}
		}

		public string GetCallbackResult()
		{
			return ToJson(_callbackResult);
		}

		#endregion

		#region Helper methods

		protected virtual string ToJson(object result)
		{
			// The known types let the serializer write the concrete subtype held in Data.
			var resultSerializer = new DataContractJsonSerializer(typeof(CallbackResult), CallbackResult.KnownTypes);
			using (var stream = new MemoryStream())
			{
				resultSerializer.WriteObject(stream, _callbackResult);
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		internal static string GetRequestArgument(CallbackRequest request, string key)
		{
			return GetRequestArgument(request, key, @required: true);
		}

		internal static string GetRequestArgumentIfAny(CallbackRequest request, string key)
		{
			return GetRequestArgument(request, key, @required: false);
		}

		/// <summary>
		/// A missing key throws RequestArgumentNotFoundException when required. Otherwise
		/// TryGetValue leaves value null, so the optional form returns null for a missing key.
		/// </summary>
		private static string GetRequestArgument(CallbackRequest request, string key, bool @required)
		{
			string value;
			if (!request.CommandArgs.TryGetValue(key, out value) && @required)
			{
				throw new RequestArgumentNotFoundException(String.Format("Command '{0}' requires an argument '{1}' which has not been provided.", request.CommandName, key));
			}

			return value;
		}

		/// <summary>
		/// Copies each pair from FailWithDataException.FailData into the fail data's Values; other
		/// exceptions yield only the message.
		/// </summary>
		private static FailCallbackData SerializeException(Exception ex)
		{
			var data = new FailCallbackData { ErrorMessage = GetErrorMessage(ex) };

			var exception = ex as FailWithDataException;
			if (exception != null && exception.FailData != null)
			{
				foreach (var pair in exception.FailData)
				{
					data.Values.Add(pair.Key, pair.Value);
				}
			}

			return data;
		}

		#region Exception

		/// <summary>
		/// Walks the inner-exception chain outermost first, writing one localized message per level
		/// separated by line breaks. For example, outer "A" with inner "B" gives "A" + newline +
		/// "B". The first pass skips the separator.
		/// </summary>
		private static string GetErrorMessage(Exception ex)
		{
			var delimit = true;
			var stringBuilder = new StringBuilder();
			while (ex != null)
			{
				if (!delimit)
				{
					stringBuilder.AppendLine();
				}
				stringBuilder.Append(GetLocalizedMessage(ex, SR.ResourceManager));
				ex = ex.InnerException;
				delimit = false;
			}

			return stringBuilder.ToString();
		}

        /// <summary>
        /// Precedence is: the resource string for an ArsException error code, then the resource
        /// messages for a ValidationException's error codes, then the exception's own Message.
        /// </summary>
        private static string GetLocalizedMessage(Exception exception, ResourceManager resourceManager)
		{
            if (resourceManager == null)
            {
                return exception.Message;
            }

            var arsEx = exception as ArsException;
            // An error code with no resource string falls through to the validation and Message
            // checks.
            if (arsEx != null && !string.IsNullOrEmpty(arsEx.ErrorCode))
            {
                var msg = resourceManager.GetString(arsEx.ErrorCode);
                if (msg != null)
                {
                    return msg;
                }
            }

            var validationEx = exception as ValidationException;
            var messages = new List<string>();
            if (validationEx != null)
            {
                var validationResult = validationEx.Result;
                if (validationResult != null && validationResult.ErrorsInfo.Count > 0)
                {
                    foreach (var errInfo in validationResult.ErrorsInfo)
                    {
                        if (!string.IsNullOrEmpty(errInfo.ErrorCode))
                        {
                            var msg = resourceManager.GetString(errInfo.ErrorCode);
                            if (msg != null)
                            {
                                if (errInfo.Parameters == null || errInfo.Parameters.Length == 0)
                                {
                                    messages.Add(msg);
                                }
                                else
                                {
                                    // The error's parameters fill the resource string's format
                                    // placeholders.
                                    messages.Add(string.Format(msg, errInfo.Parameters));
                                }
                            }
                        }
                    }
                }
            }

            if (messages.Count > 0)
            {
                // The verbatim string joins with the two characters backslash and n, not with a
                // line break.
                return string.Join(@"\n", messages);
            }

            return exception.Message;
		}

		#endregion

		#endregion
	}

	/// <summary>
	/// Carries key/value pairs that SerializeException copies into the fail result's Values.
	/// </summary>
	[Serializable]
	class FailWithDataException : Exception
	{
		readonly IDictionary<string, object> _failData;

		public IDictionary<string, object> FailData
		{
			get { return _failData; }
		}

		public FailWithDataException(IDictionary<string, object> failData)
		{
			_failData = failData;
		}

		public FailWithDataException(string message, IDictionary<string, object> failData)
			: base(message)
		{
			_failData = failData;
		}

		public FailWithDataException(string message, Exception innerException, IDictionary<string, object> failData)
			: base(message, innerException)
		{
			_failData = failData;
		}

		protected FailWithDataException(SerializationInfo info, StreamingContext context)
			: base(info, context) { }
	}

	/// <summary>
	/// Thrown by GetRequestArgument when a required key is absent; its message names the command
	/// and the key.
	/// </summary>
	[Serializable]
	class RequestArgumentNotFoundException : Exception
	{
		public RequestArgumentNotFoundException() { }

		public RequestArgumentNotFoundException(string message) : base(message) { }

		public RequestArgumentNotFoundException(string message, Exception innerException) : base(message, innerException) { }

		protected RequestArgumentNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
