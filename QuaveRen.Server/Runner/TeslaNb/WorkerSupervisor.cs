/*
 * Actor that starts the agent's worker actors and decides what happens when one of them fails. It
 * creates one normal-priority worker per processor plus one worker for immediate work. All of them
 * point at the master actor and build runners from work definitions through RunnerFactory.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Runner.Resources;
using QuaveRen.Server.Runner.Runners;
using QuaveRen.Server.Servicing;
using Akka.Actor;
using Akka.Event;
using TeslaNb.Core.Actors;
using TeslaNb.Facade.State;
using IServiceProvider = QuaveRen.Server.Servicing.IServiceProvider;
using Settings = QuaveRen.Server.Runner.Resources.Settings;
using WorkDefinition = QuaveRen.Server.Implementation.WorkDefinition;

namespace QuaveRen.Server.Runner.TeslaNb
{
    sealed class WorkerSupervisor : ReceiveActor
    {
        public WorkerSupervisor(IServiceProvider site, string masterActorPath)
        {
            if (string.IsNullOrEmpty(masterActorPath))
                throw new Exception("Master actor path was not provided");

            ActorSelection master = Context.ActorSelection(masterActorPath);

            // Example: on four processors this creates worker0 to worker3, and with the immediate
            // worker below that makes five children in all.
            for (int i = 0; i < Environment.ProcessorCount; i++)
            {
                Context.ActorOf(CreateWorkerProps(master, site), "worker" + i);
            }
            
            Context.ActorOf(CreateWorkerProps(master, site, WorkPriority.Immediate), "WorkerForImmediateWork");
        }

        protected override SupervisorStrategy SupervisorStrategy()
        {
            // With one-for-one handling, only the failing worker is stopped or restarted, not its
            // siblings.
            return new OneForOneStrategy(exception =>
            {
                if (exception is DeathPactException)
                {
                    // A DeathPactException stops the worker for good, while any other exception is
                    // logged and the worker is restarted.
                    return Directive.Stop;
                }

                var log = Logging.GetLogger(Context);
                log.Info("Worker crash with unhandled exception {1}: {0}", exception.Message, exception.StackTrace);
                
                return Directive.Restart;
            });
        }

        private static Props CreateWorkerProps(ActorSelection master, IServiceProvider site, WorkPriority workPriority = WorkPriority.Normal)
        {
            const string agentIdProp = "AgentId";

            // Each worker receives the exception processor, a factory that casts the incoming
            // object to WorkDefinition, and an AgentId property taken from Settings.
            return Props.Create(() => new Worker(master, RunnerExceptionProcessor.ProcessException, 
                (object workDefinition) => RunnerFactory.Create(site, (WorkDefinition)workDefinition), new Dictionary<string, string>
                {
                    { agentIdProp, Settings.AgentId.ToString() }
                }, workPriority));
        }
    }
}
