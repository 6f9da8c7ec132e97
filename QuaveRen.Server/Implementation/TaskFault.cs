/*
 * The result a failed task reports: an ExceptionDetail, an optional error code, the string
 * arguments of the message, and an optional message of its own. It serializes itself by hand.
 * ExceptionDetail is stored as contract bytes next to the other values, and the protected
 * constructor reads back the same four entries.
 */
using System;
using System.Collections;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
    /// <summary>
    /// The result of a failed task: the exception, an error code and the data of its message.
    /// </summary>
    [Serializable]
    public class TaskFault : ITaskResult, ISerializable
    {
        /// <summary>
        /// Only an explicitly set message is kept here. The Message getter falls back to the
        /// details when this is null.
        /// </summary>
        private string _message;

        public TaskFault()
        {
        }

        protected TaskFault(SerializationInfo info, StreamingContext context)
        {
            ErrorCode = info.GetString(nameof(ErrorCode));
            ErrorData = (string[])info.GetValue(nameof(ErrorData), typeof(string[]));
            // The raw field is restored, not the result of the getter, so an unset message stays
            // null and the fallback to Details still works after a round trip.
            _message = info.GetString(nameof(Message));
            // ExceptionDetail is a data contract, not a serializable type.
            Details = ((byte[])info.GetValue(nameof(Details), typeof(byte[]))).FromContractData<ExceptionDetail>();
        }

        public ExceptionDetail Details { get; set; }

        /// <summary>
        /// The message set, else the message of the exception.
        /// </summary>
        public string Message
        {
            // For example, with no message set and Details.Message "Timeout", this returns
            // "Timeout". When both are null, it returns null.
            get { return _message ?? Details?.Message; }
            set { _message = value; }
        }

        public string ErrorCode { get; set; }

        public string[] ErrorData { get; set; }

        public static TaskFault Create(Exception exception, string errorCode, IEnumerable errorData)
        {
            // The exception is first wrapped in an ExceptionDetail, and the other overload builds
            // the fault.
            return Create(new ExceptionDetail(exception), errorCode, errorData);
        }

        public static TaskFault Create(ExceptionDetail details, string errorCode = null, IEnumerable errorData = null)
        {
            return new TaskFault
            {
                Details = details,
                ErrorCode = errorCode,
                ErrorData = errorData?.Cast<object>().Select(x => x?.ToString()).ToArray()
            };
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(nameof(ErrorCode), ErrorCode);
            info.AddValue(nameof(ErrorData), ErrorData, typeof(string[]));
            // The field is written rather than the property, so the fallback message from Details
            // is not stored as if it had been set.
            info.AddValue(nameof(Message), _message);
            info.AddValue(nameof(Details), Details.ToContractData(), typeof(byte[]));
        }
    }
}
