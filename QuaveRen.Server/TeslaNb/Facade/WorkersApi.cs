using System;
using System.Configuration;
using Akka.Actor;
using Akka.Configuration;
using Akka.Configuration.Hocon;
using TeslaNb.Facade.Messages;
using TeslaNb.Facade.State;

namespace TeslaNb.Facade
{
    /// <summary>
    /// Entry points of the work distribution: the actor system, the frontend that passes work to
    /// the master, and new work items.
    /// </summary>
    public static class WorkersApi
    {
        /// <summary>Name of the master's actor system; agents name it in their master path.</summary>
        public const string SystemName = "ARS-Controller-System";

        private static readonly TimeSpan MasterTimeout = TimeSpan.FromSeconds(10);

        /// <summary>The master accepted a work item.</summary>
        public sealed class WorkAccepted
        {
            public WorkAccepted(ObjectId workId)
            {
                WorkId = workId;
            }

            public ObjectId WorkId { get; }
        }

        /// <summary>The master did not take a work item.</summary>
        public sealed class WorkRejected
        {
            public WorkRejected(ObjectId workId)
            {
                WorkId = workId;
            }

            public ObjectId WorkId { get; }
        }

        /// <summary>
        /// Creates the actor system; without a configuration, the "akka" section of the
        /// application's configuration file is used (if any).
        /// </summary>
        public static ActorSystem CreateActorSystem(Config config)
        {
            if (config == null)
            {
                var section = ConfigurationManager.GetSection("akka") as AkkaConfigurationSection;
                config = section != null ? section.AkkaConfig : ConfigurationFactory.Empty;
            }
            return ActorSystem.Create(SystemName, config);
        }

        /// <summary>Creates the frontend, which answers every work item with WorkAccepted or WorkRejected.</summary>
        public static IActorRef CreateFrontEnd(ActorSystem system)
        {
            return system.ActorOf(Props.Create(() => new Frontend()), "frontend");
        }

        public static Work NewWork(object job, WorkPriority priority)
        {
            return new Work(ObjectId.NewId(), job, priority);
        }

        private sealed class Frontend : ReceiveActor
        {
            public Frontend()
            {
                var master = Context.ActorSelection("/user/master");
                ReceiveAsync<Work>(async work =>
                {
                    var sender = Sender;
                    try
                    {
                        sender.Tell(await master.Ask(work, MasterTimeout));
                    }
                    catch (Exception)
                    {
                        sender.Tell(new WorkRejected(work.WorkId));
                    }
                });
                Receive<CancelWork>(m => master.Tell(m));
                Receive<CancelRender>(m => master.Tell(m));
            }
        }
    }
}
