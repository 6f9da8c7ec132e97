using System;
using System.ServiceModel;
using QuaveRen.Server.Remoting.Controller;

namespace QuaveRen.Server.Remoting
{
    /// <summary>
    /// Creates channels to the controller service.
    /// </summary>
    public interface IControllerFactory
    {
        IControllerServiceChannel Create();
    }

    /// <summary>
    /// Calls the controller on a new channel, again on a new channel when the connection fails.
    /// </summary>
    public static class ControllerFactoryExtension
    {
        /// <summary>
        /// Three attempts in all; faults sent by the service are not retried.
        /// </summary>
        private static readonly RetryPolicy DefaultRetryPolicy = attempt => attempt < 3;

        public static void UsingRetries(this IControllerFactory factory, Action<IControllerServiceChannel> action)
        {
            factory.UsingRetries<object>(client =>
            {
                action(client);
                return null;
            });
        }

        public static TResult UsingRetries<TResult>(this IControllerFactory factory, Func<IControllerServiceChannel, TResult> func)
        {
            for (var attempt = 0; ; attempt++)
            {
                var client = factory.Create();
                try
                {
                    var result = func(client);
                    client.Close();
                    return result;
                }
                catch (Exception e) when ((e is CommunicationException && !(e is FaultException)) || e is TimeoutException)
                {
                    client.Abort();
                    if (!DefaultRetryPolicy(attempt + 1))
                    {
                        throw;
                    }
                }
                catch
                {
                    client.Abort();
                    throw;
                }
            }
        }
    }
}
