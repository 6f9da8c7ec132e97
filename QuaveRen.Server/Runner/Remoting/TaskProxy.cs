/*
 * Wraps task data received from the controller, exposing its id, accession code, auth token and
 * definition. Progress, completion and failure are reported back to the controller. Each report is
 * only enqueued on the shared communication queue, and the queue later runs an action that opens
 * its own controller channel for one call. Task results travel to the controller as binary data
 * produced by ToBinaryData.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Extensions;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using QuaveRen.Server.ServiceModel;

namespace QuaveRen.Server.Runner.Remoting
{
    internal class TaskProxy : ITask
    {
        private const string EMailDistributeMethodType = "EMail";
        private const string FileShareDistributiveMethodType = "FileShare";

        private readonly IClientFactory _factory;
        private readonly CommunicationQueue _queue;
        private readonly Task _task;
        
        public TaskProxy(IClientFactory factory, CommunicationQueue queue, Task task)
        {
            if (factory == null) throw new ArgumentNullException("factory");
            if (queue == null) throw new ArgumentNullException("queue");
            if (task == null) throw new ArgumentNullException("task");

            _factory = factory;
            _queue = queue;
            _task = task;
        }

        public Guid Id
        {
            get { return _task.Id; }
        }

        public string AccessionCode
        {
            get { return _task.AccessionCode; }
        }

        public string AuthToken
        {
            get { return _task.AuthToken; }
        }

        /// <summary>
        /// Converts the task's string dictionary with FromProperties on every call, so each caller
        /// gets a newly built definition.
        /// </summary>
        public ITaskDefinition GetTaskDefinition()
        {
            IDictionary<string, string> definition = _task.Definition;
            return definition.FromProperties();
        }

        /// <summary>
        /// The percentage is passed through unchanged, with no range check.
        /// </summary>
        public void Progress(int progressPercentage)
        {
            _queue.Enqueue(() =>
                               {
                                   using (var proxy = _factory.Create<IControllerServiceChannel>())
                                   {
                                       proxy.TaskProgress(_task.Id, progressPercentage);
                                   }
                               });
        }

        /// <summary>
        /// The result is serialised when the queue runs the action, not when Complete is called, so
        /// it must stay usable until then.
        /// </summary>
        public void Complete(bool cancelled, ITaskResult result)
        {
            _queue.Enqueue(() =>
                               {
                                   using (var proxy = _factory.Create<IControllerServiceChannel>())
                                   {
                                       proxy.TaskComplete(_task.Id, cancelled, ToDataContract(result));
                                   }
                               });
        }

        /// <summary>
        /// Works like Complete: the result is serialised inside the queued action and sent with the
        /// task id.
        /// </summary>
        public void Fail(ITaskResult result)
        {
            _queue.Enqueue(() =>
                               {
                                   using (var proxy = _factory.Create<IControllerServiceChannel>())
                                   {
                                       proxy.TaskFail(_task.Id, ToDataContract(result));
                                   }
                               });
        }

        /// <summary>
        /// Returns false with default(TEnum) when the key is absent or when Enum.Parse throws. The
        /// parse is case-sensitive and also accepts numeric strings. Example: "Ready" matches a
        /// member named Ready, while "ready" fails.
        /// </summary>
        private static bool TryGetEnumValue<TEnum>(IDictionary<string, string> dictionary, string key, out TEnum value)
        {
            string stringValue;
            if (!dictionary.TryGetValue(key, out stringValue))
            {
                value = default(TEnum);
                return false;
            }

            try
            {
                value = (TEnum)Enum.Parse(typeof(TEnum), stringValue);
                return true;
            }
            catch
            {
                value = default(TEnum);
                return false;
            }
        }

        /// <summary>
        /// The controller contract takes the result as a byte array.
        /// </summary>
        private static byte[] ToDataContract(ITaskResult result)
        {
            return result.ToBinaryData();
        }
    }
}
