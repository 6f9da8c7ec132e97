/*
 * Abstract payload of a callback result: a string-keyed value bag created empty, with known types
 * so JSON serialization can write success or fail data.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace QuaveRen.Server.Management.Controls.CallbackContract
{
    [DataContract]
    [KnownType(typeof(SuccessCallbackData))]
    [KnownType(typeof(FailCallbackData))]
    internal abstract class CallbackData
    {
        protected CallbackData()
        {
            Values = new Dictionary<string, object>();
        }

        [DataMember]
        public Dictionary<string, object> Values { get; set; }
    }
}
