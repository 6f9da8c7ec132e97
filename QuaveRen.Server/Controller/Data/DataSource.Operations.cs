using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaveRen.Server.Controller.Data
{
  /// <summary>
  /// The operations on one context that DataSource and its chain share: each changes the
  /// context (saved by the caller) and queues the events of the handlers whose predicate
  /// accepts the operation and entity.
  /// </summary>
  internal partial class DataSource<TDataContext>
  {
    private void Insert<TEntity>(TDataContext dc, Queue<Action> events, IEnumerable<TEntity> entities) where TEntity : class
    {
      var set = dc.Set<TEntity>();
      foreach (var entity in entities)
      {
        set.Add(entity);
        QueueEvents(events, DataSourceOperation.Insert, entity);
      }
    }

    private void Update<TEntity>(TDataContext dc, Queue<Action> events, Expression<Func<TEntity, bool>> predicate, Action<TEntity> action) where TEntity : class
    {
      foreach (var entity in dc.Set<TEntity>().Where(predicate).ToList())
      {
        action(entity);
        QueueEvents(events, DataSourceOperation.Update, entity);
      }
    }

    private void Delete<TEntity>(TDataContext dc, Queue<Action> events, Expression<Func<TEntity, bool>> predicate) where TEntity : class
    {
      var set = dc.Set<TEntity>();
      foreach (var entity in set.Where(predicate).ToList())
      {
        // The predicates see the entity before it leaves the context.
        QueueEvents(events, DataSourceOperation.Delete, entity);
        set.Remove(entity);
      }
    }

    private void QueueEvents<TEntity>(Queue<Action> events, DataSourceOperation operation, TEntity entity)
    {
      Dictionary<Delegate, Object> handlers;
      if (!_eventPredicates.TryGetValue(typeof(TEntity), out handlers))
        return;

      KeyValuePair<Delegate, Object>[] subscribed;
      lock (handlers)
        subscribed = handlers.ToArray();

      foreach (var pair in subscribed)
      {
        var handler = (Action<DataSourceOperation, TEntity>)pair.Key;
        if (((Func<DataSourceOperation, TEntity, bool>)pair.Value)(operation, entity))
          events.Enqueue(() => handler(operation, entity));
      }
    }
  }
}
