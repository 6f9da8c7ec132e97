/*
 * Installs a service-side error handler and a client-side message inspector on a contract. Both
 * ends rely on the ExceptionFault detail type, so exceptions round-trip only when the service and
 * the client both carry the attribute. On the service, ProvideFault replaces the reply for an
 * ordinary exception. On the client, AfterReceiveReply examines each reply and throws before the
 * proxy call returns.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace QuaveRen.Server.Remoting.Controller
{
    /// <summary>
    /// Carries exceptions of a service over the wire: the service sends an exception that is not a
    /// fault already as a fault with an <see cref="ExceptionFault"/> detail, and the client throws
    /// the exception that the detail describes (or the fault, when that type cannot be made).
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public sealed class ExceptionBehaviorAttribute : Attribute, IContractBehavior
    {
        public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
        {
            // Registering on the channel dispatcher makes the handler cover every endpoint that
            // shares that dispatcher, not only this contract's endpoints.
            dispatchRuntime.ChannelDispatcher.ErrorHandlers.Add(new ErrorHandler());
        }

        public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(new FaultInspector());
        }

        private sealed class ErrorHandler : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                // False tells WCF the error is not handled, so its default session and instance
                // handling still applies.
                return false;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                // Faults that the service raised on purpose keep their own detail and reason.
                if (error is FaultException)
                {
                    return;
                }

                var faultException = new FaultException<ExceptionFault>(new ExceptionFault(error), error.Message);
                // The new fault takes the exception's message as its reason and the action of
                // FaultException<ExceptionFault>.
                fault = Message.CreateMessage(version, faultException.CreateMessageFault(), faultException.Action);
            }
        }

        private sealed class FaultInspector : IClientMessageInspector
        {
            private const int MaxFaultSize = int.MaxValue;

            public object BeforeSendRequest(ref Message request, IClientChannel channel)
            {
                return null;
            }

            public void AfterReceiveReply(ref Message reply, object correlationState)
            {
                if (reply == null || !reply.IsFault)
                {
                    return;
                }

                // A message can be read only once; the buffered copy yields one fresh message for
                // the channel and another to parse here.
                var buffer = reply.CreateBufferedCopy(MaxFaultSize);
                reply = buffer.CreateMessage();
                var messageFault = MessageFault.CreateFault(buffer.CreateMessage(), MaxFaultSize);
                if (!messageFault.HasDetail)
                {
                    return;
                }

                ExceptionFault detail;
                try
                {
                    detail = messageFault.GetDetail<ExceptionFault>();
                }
                catch (System.Runtime.Serialization.SerializationException)
                {
                    // Another kind of fault: left to the channel.
                    return;
                }

                Exception exception;
                try
                {
                    exception = detail.ConvertToException();
                }
                catch (Exception)
                {
                    // When the described exception cannot be rebuilt, the typed fault is thrown
                    // instead, keeping the detail and the original reason.
                    exception = new FaultException<ExceptionFault>(detail, messageFault.Reason);
                }

                throw exception;
            }
        }
    }
}
