/*
 * One object acts as both the service behavior and the dispatch inspector. RegisterCorsBehavior
 * adds it to the host description, ApplyDispatchBehavior adds it to every endpoint's inspectors
 * once the dispatchers exist, and BeforeSendReply puts the headers on each reply.
 * RegisterCorsBehavior must be called before the host opens, because behaviors are applied during
 * opening.
 */
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace QuaveRen.Server.ReportControls.Servicing
{
    /// <summary>Lets pages of other sites call a service from their scripts (cross-origin resource sharing).</summary>
    public static class CorsExtensions
    {
        public static void RegisterCorsBehavior(this ServiceHostBase host)
        {
            host.Description.Behaviors.Add(new CorsBehavior());
        }

        /// <summary>Adds the CORS headers to every answer of the service's endpoints.</summary>
        private sealed class CorsBehavior : IServiceBehavior, IDispatchMessageInspector
        {
            public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
                Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
                // This runs when the host opens, after the dispatchers are built; one instance
                // serves all endpoints, which works because it holds no state.
                foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
                    foreach (var endpointDispatcher in channelDispatcher.Endpoints)
                        endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            }

            public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
            {
            }

            /// <summary>
            /// Nothing is carried from the request to the reply, so the correlation state is null.
            /// </summary>
            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext) => null;

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                if (reply == null)
                    return;

                HttpResponseMessageProperty property;
                object value;
                // An HTTP response property already set by the operation is reused so that its
                // status and headers are kept; otherwise a new one is added.
                if (reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out value))
                {
                    property = (HttpResponseMessageProperty)value;
                }
                else
                {
                    property = new HttpResponseMessageProperty();
                    reply.Properties.Add(HttpResponseMessageProperty.Name, property);
                }
                // Any origin may call, and Content-Type is the only request header allowed.
                property.Headers["Access-Control-Allow-Origin"] = "*";
                property.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                property.Headers["Access-Control-Allow-Headers"] = "Content-Type";
            }
        }
    }
}
