using System;
using System.ServiceModel;
using QuaveRen.Server.Remoting.Runner;

namespace QuaveRen.Server.Runner.Remoting
{
    /// <summary>
    /// Mono writes a message header with the serializer of the value's own type, so an absolute
    /// or sliding expiration header arrives without its xsi:type and is read as the bare base
    /// contract. The header of the current request is then read again as either derived contract.
    /// </summary>
    internal static class ExpirationHeader
    {
        public static Expiration OrIncomingHeader(this Expiration expiration)
        {
            var context = OperationContext.Current;
            if (expiration == null || expiration.GetType() != typeof(Expiration) || context == null)
            {
                return expiration;
            }

            var headers = context.IncomingMessageHeaders;
            for (var i = 0; i < headers.Count; i++)
            {
                if (headers[i].Name != "Expiration")
                {
                    continue;
                }

                // The value is an xs:dateTime for an absolute expiration, an xs:duration for a
                // sliding one: only one of the two contracts reads it.
                try
                {
                    return headers.GetHeader<AbsoluteExpiration>(i);
                }
                catch (Exception)
                {
                    return headers.GetHeader<SlidingExpiration>(i);
                }
            }

            return expiration;
        }
    }
}
