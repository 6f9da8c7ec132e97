/*
 * Callback response sent back to the client: a status, the echoed command name and a success or
 * fail payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Management.Controls.CallbackContract
{
    [DataContract]
    internal sealed class CallbackResult
    {
        private static readonly List<Type> _knownTypes = new List<Type>();
        public static string UnknownCommand = "UNKNOWN";

        /// <summary>
        /// Adds a type once and ignores repeats; the registered list becomes the serializer's known
        /// types, so payload values of that type can be written.
        /// </summary>
        public static void RegisterKnownType<TResultType>()
        {
            var resultType = typeof(TResultType);
            if (!_knownTypes.Contains(resultType))
                _knownTypes.Add(resultType);
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the registry through it.
        /// </summary>
        public static IEnumerable<Type> KnownTypes
        {
            get { return _knownTypes.ToArray(); }
        }

        [DataMember]
        public CallbackStatus Status { get; set; }
        [DataMember]
        public string CommandName { get; set; }
        [DataMember]
        public CallbackData Data { get; set; }
    }
}
