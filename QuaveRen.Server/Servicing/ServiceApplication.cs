/*
 * Contracts for a typed service lookup and a container that registers instances or factories and
 * removes them by type, and a disposable facility that owns an actor system and enqueues or
 * cancels tasks by id.
 */
using System;
using Akka.Actor;

namespace QuaveRen.Server.Servicing
{
    public interface IServiceProvider
    {
        T Get<T>() where T : class;
    }

    public interface IServiceContainer : IServiceProvider
    {
        void Insert<T>(T instance) where T : class;
        /// <summary>
        /// Registers a factory for T rather than a ready instance.
        /// </summary>
        void Insert<T>(Func<T> service) where T : class;
        void Remove<T>() where T : class;
    }

    public interface ITeslaNbFacility : IDisposable
    {
        ActorSystem ActorSystem { get; }
        void Enqueue(Guid taskId);
        void Cancel(Guid taskId);
        void CancelRender(Guid taskId);
    }
}
