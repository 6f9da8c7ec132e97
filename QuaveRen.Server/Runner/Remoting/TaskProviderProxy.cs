/*
 * Fetches a task from the controller by id and wraps it in a TaskProxy. The proxy shares this
 * object's client factory and communication queue, so its later reports go through the same queue.
 */
using System;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.ServiceModel;

namespace QuaveRen.Server.Runner.Remoting
{
    internal class TaskProviderProxy : ITaskProvider
    {
        private readonly IClientFactory _factory;
        private readonly CommunicationQueue _queue;

        public TaskProviderProxy(IClientFactory factory, CommunicationQueue queue)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            if (queue == null) throw new ArgumentNullException("queue");

            _factory = factory;
            _queue = queue;
        }

        public ITask TakeTask(Guid id)
        {
            using (var proxy = _factory.Create<IControllerServiceChannel>())
            {
                // The channel is disposed once TakeTask returns, and the TaskProxy keeps only the
                // returned task data and the factory.
                return new TaskProxy(_factory, _queue, proxy.TakeTask(id));
            }
        }
    }
}
