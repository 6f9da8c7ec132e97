using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;

namespace QuaveRen.Server.Auditing
{
    /// <summary>
    /// Represents an object to described the request operation that is being audited.
    /// </summary>
    public class RequestOperationContext : AuditOperationContext
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RequestOperationContext"/> class.
        /// </summary>
        public RequestOperationContext()
        {
            // Both addresses are captured at construction, so this object must be created on the
            // thread that handles the request.
            ClientIp = GetClientIp();
            ServerIp = GetServerIp();
        }

        /// <summary>
        /// Gets or sets the source of the request.
        /// </summary>
        public AuditRequestSource RequestSource { get; set; }

        /// <summary>
        /// Gets or sets the request Url.
        /// </summary>
        public string Link { get; set; }

        /// <summary>
        /// Gets or sets the client IP.
        /// </summary>
        public string ClientIp { get; set; }

        /// <summary>
        /// Gets or sets the server IP.
        /// </summary>
        public string ServerIp { get; set; }

        /// <summary>
        /// Gets or sets the name of the user related with the request.
        /// </summary>
        public string User { get; set; }

        /// <summary>
        /// Gets or sets the e-mail of the user related with the request.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets the groups related to the user.
        /// </summary>
        public string UserContext { get; set; }

        private static string GetClientIp()
        {
            var operationContext = OperationContext.Current;
            if (operationContext != null)
            {
                var messageProperty = operationContext.IncomingMessageProperties;
                // Under WCF the client address comes from the remote endpoint property. If the
                // property is missing, an empty string is returned, not null.
                var prop = messageProperty[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;

                return prop == null ? string.Empty : prop.Address;
            }

            var currentContext = HttpContext.Current;
            // Outside both WCF and ASP.NET this returns null, which AddIfNotEmpty then leaves out.
            return currentContext != null ? currentContext.Request.UserHostAddress : null;
        }

        private static string GetServerIp()
        {
            var operationContext = OperationContext.Current;
            if (operationContext != null)
            {
                // This records the host part of the service's first base address, which may be a
                // host name rather than an IP.
                var baseAddress = operationContext.Host.BaseAddresses.FirstOrDefault();
                return baseAddress != null ? baseAddress.Host : string.Empty;
            }

            var currentContext = HttpContext.Current;
            // LOCAL_ADDR is the server-side address of the ASP.NET request.
            return currentContext != null ? currentContext.Request.ServerVariables["LOCAL_ADDR"] : null;
        }
    }
}
