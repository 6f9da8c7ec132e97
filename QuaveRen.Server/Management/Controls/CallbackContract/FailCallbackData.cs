/*
 * Failure payload: a combined error message plus any extra values in the inherited bag.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Management.Controls.CallbackContract
{
    [DataContract]
    internal sealed class FailCallbackData : CallbackData
    {
        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
