/*
 * Captures the client and server addresses of the current request when it is constructed. It reads
 * them from the current WCF operation context if there is one, and otherwise from the current
 * ASP.NET HTTP context. The remaining request properties are left for the caller to fill in.
 */
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;


namespace QuaveRen.Server.Auditing
{
    [System.Serializable]
    public class RequestOperationContext : AuditOperationContext
    {
        public RequestOperationContext()
        {
            // Both addresses are read once, here. If neither context is current at construction,
            // both end up null.
            ClientIp = GetClientIp();
            ServerIp = GetServerIp();
        }

        public AuditRequestSource RequestSource { get; set; }
        public string Link { get; set; }
        public string ClientIp { get; set; }
        public string ServerIp { get; set; }
        public string User { get; set; }
        public string Email { get; set; }
        public string UserContext { get; set; }


        private static string GetClientIp()
        {
            var operationContext = OperationContext.Current;
            if (operationContext != null)
            {
                var endpoint =
                    operationContext.IncomingMessageProperties[RemoteEndpointMessageProperty.Name] as
                        RemoteEndpointMessageProperty;
                // If the endpoint property cannot be read as a RemoteEndpointMessageProperty, the
                // cast yields null and an empty string is returned.
                return endpoint == null ? string.Empty : endpoint.Address;
            }

            var context = HttpContext.Current;
            return context?.Request.UserHostAddress;
        }

        private static string GetServerIp()
        {
            var operationContext = OperationContext.Current;
            if (operationContext != null)
            {
                // Uses the host part of the service host's first base address. A host with no base
                // addresses gives an empty string.
                var baseAddress = operationContext.Host.BaseAddresses.FirstOrDefault();
                return baseAddress != null ? baseAddress.Host : string.Empty;
            }

            var context = HttpContext.Current;
            return context?.Request.ServerVariables["LOCAL_ADDR"];
        }
    }
}
