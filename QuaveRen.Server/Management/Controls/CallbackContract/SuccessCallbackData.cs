/*
 * Success payload with no fields beyond the inherited value bag.
 */
using System.Runtime.Serialization;

namespace QuaveRen.Server.Management.Controls.CallbackContract
{
    [DataContract]
    internal sealed class SuccessCallbackData : CallbackData
    {
    }
}
