/*
 * Client callback request read from JSON: a command name plus string-valued arguments keyed by
 * name; new instances start with an empty argument dictionary.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaveRen.Server.Management.Controls.CallbackContract
{
    [DataContract]
    internal class CallbackRequest
    {
        public CallbackRequest()
        {
            CommandArgs = new Dictionary<string, string>();
        }

        [DataMember]
        public string CommandName { get; set; }
        [DataMember]
        public Dictionary<string, string> CommandArgs { get; set; }
    }
}
