/*
 * Wraps a DbContext type behind IDataSource: every query, insert, update, delete or SQL command
 * opens its own context and runs under a shared reader/writer lock. Queries take the read lock,
 * while saves and commands take the write lock. Writes collect change-event actions in a queue,
 * which are run only after the context is disposed and the lock released. Chain hands a caller a
 * ChainDataSource that keeps the write lock for the whole transaction and saves on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;

namespace QuaveRen.Server.Controller.Data
{

  internal partial class DataSource<TDataContext> : IDataSource
    where TDataContext : DbContext, new()
  {

    #region Fields

    /// <summary>
    /// Maps each entity type to its entity set name; only these types can have event handlers.
    /// </summary>
    private readonly Dictionary<Type, string> _entitySetNames;

    /// <summary>
    /// For each entity type, maps a handler delegate to its predicate, stored as Object. Because
    /// the handler is the dictionary key, a handler can be registered only once per type.
    /// </summary>
    private readonly Dictionary<Type, Dictionary<Delegate, Object>> _eventPredicates;

    /// <summary>
    /// The lock uses the NoRecursion policy: a thread that already holds it cannot enter it again,
    /// and trying to throws a LockRecursionException.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock;

    #endregion

    #region Constructors

    public DataSource(IDictionary<Type, string> entitySetNames)
    {
      if (entitySetNames == null)
        throw new ArgumentNullException("entitySetNames");

      // The caller's map is copied, so later changes to it do not affect this instance. Only types
      // present at construction get an event table.
      _entitySetNames = new Dictionary<Type, string>(entitySetNames);
      _eventPredicates = new Dictionary<Type, Dictionary<Delegate, Object>>();
      foreach (var pair in _entitySetNames)
        _eventPredicates.Add(pair.Key, new Dictionary<Delegate, Object>());
      _lock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
    }

    #endregion

    #region IDataSource Interface

    public TResult Query<TEntity, TResult>(Func<IQueryable<TEntity>, TResult> query) where TEntity : class
    {
      if (query == null)
        throw new ArgumentNullException("query");

      using (var dc = new TDataContext())
      {
        // Each call gets a fresh context. The read lock lets queries run alongside each other but
        // not during a save or SQL command.
        _lock.EnterReadLock();
        try { return Query(dc, query); }
        finally { _lock.ExitReadLock(); }
      }
    }

    public IDataSource Insert<TEntity>(IEnumerable<TEntity> entities) where TEntity : class
    {
      var events = new Queue<Action>();

      using (var dc = new TDataContext())
      {
        // The entities are staged on the private context before the lock is taken; only
        // SaveChanges runs under the write lock.
        Insert(dc, events, entities);
        _lock.EnterWriteLock();
        try { dc.SaveChanges(); }
        finally { _lock.ExitWriteLock(); }
      }
      // Events run after the lock is released and the context disposed, so a handler can call back
      // into this source without hitting the recursion rule.
      RaiseEvents(events);
      return this;
    }

    public IDataSource Update<TEntity>(Expression<Func<TEntity, bool>> predicate, Action<TEntity> action) where TEntity : class
    {
      var events = new Queue<Action>();

      using (var dc = new TDataContext())
      {
        _lock.EnterWriteLock();
        try
        {
          // Unlike Insert, the matching and the save both happen under one write lock.
          Update(dc, events, predicate, action);
          dc.SaveChanges();
        }
        finally { _lock.ExitWriteLock(); }
      }
      RaiseEvents(events);
      return this;
    }

    public IDataSource Delete<TEntity>(Expression<Func<TEntity, bool>> predicate) where TEntity : class
    {
      var events = new Queue<Action>();

      using (var dc = new TDataContext())
      {
        _lock.EnterWriteLock();
        try
        {
          Delete(dc, events, predicate);
          dc.SaveChanges();
        }
        finally { _lock.ExitWriteLock(); }
      }
      RaiseEvents(events);
      return this;
    }

    public void Chain(Action<IDataSource> transaction)
    {
      using (var chain = new ChainDataSource(this))
        transaction.Invoke(chain);
    }

    public int ExecuteCommand(string sqlCommand, params object[] parameters)
    {
      using (var dc = new TDataContext())
      {
        _lock.EnterWriteLock();
        try { return dc.Database.ExecuteSqlCommand(sqlCommand, parameters); }
        finally { _lock.ExitWriteLock(); }
      }
    }

    #endregion

    #region Public Method

    public void AddEventHandler<TEntity>(Func<DataSourceOperation, TEntity, bool> predicate, Action<DataSourceOperation, TEntity> handler)
    {
      var dict = _eventPredicates[typeof(TEntity)];
      // An entity type not passed to the constructor throws KeyNotFoundException. Registering the
      // same handler twice for a type throws ArgumentException from Dictionary.Add.
      lock(dict)
      {
        dict.Add(handler, predicate);
      }
    }

    public void RemoveEventHandler<TEntity>(Action<DataSourceOperation, TEntity> handler)
    {
      var dict = _eventPredicates[typeof(TEntity)];
      lock(dict)
      {
        dict.Remove(handler);
      }
    }

    #endregion

    #region Private Method

    private TResult Query<TEntity, TResult>(TDataContext dc, Func<IQueryable<TEntity>, TResult> query) where TEntity : class
    {
      return query.Invoke(dc.Set<TEntity>());
    }

    private static void RaiseEvents(Queue<Action> events)
    {
      while (events.Count > 0)
        events.Dequeue().Invoke();
    }

    #endregion

    #region Chain Data Source Class
    private sealed class ChainDataSource : IDataSource, IDisposable
    {
      private readonly DataSource<TDataContext> _source;
      private TDataContext _context;
      private Queue<Action> _events;
      private bool _clearContext;

      public ChainDataSource(DataSource<TDataContext> source)
      {
        _source = source;
        // The write lock is held from construction until Dispose. Code inside the transaction must
        // therefore use the chain, not the outer DataSource, on the same thread.
        _source._lock.EnterWriteLock();
        _context = new TDataContext();
        _events = new Queue<Action>();
        _clearContext = false;
      }

      public void Dispose()
      {
        var events = _events;
        _events = null;
        // If SaveChanges throws, the queued events are never raised.
        try
        {
          _context.SaveChanges();
        }
        finally
        {
          _context.Dispose();
          _context = default(TDataContext);
          _source._lock.ExitWriteLock();
        }
        RaiseEvents(events);
      }

      public TResult Query<TEntity, TResult>(Func<IQueryable<TEntity>, TResult> query) where TEntity : class
      {
        if (query == null)
          throw new ArgumentNullException("query");

        // After any Query, Update or Delete, the next such call first saves and replaces the
        // context. For example, in the sequence Insert, Query, Update: the Query runs on the first
        // context, then Update saves that context (writing the insert) and works on a new one.
        if (_clearContext)
        {
          _context.SaveChanges();
          _context.Dispose();
          _context = new TDataContext();
          _clearContext = false;
        }
        
        var result = _source.Query(_context, query);
        _clearContext = true;
        return result;
      }

      public IDataSource Insert<TEntity>(IEnumerable<TEntity> entities) where TEntity : class
      {
        // Insert does not set _clearContext, so inserted entities stay pending until the next
        // save.
        _source.Insert(_context, _events, entities);
        return this;
      }

      public IDataSource Update<TEntity>(Expression<Func<TEntity, bool>> predicate, Action<TEntity> action) where TEntity : class
      {
        if (_clearContext)
        {
          _context.SaveChanges();
          _context.Dispose();
          _context = new TDataContext();
          _clearContext = false;
        }

        _source.Update(_context, _events, predicate, action);
        _clearContext = true;
        return this;
      }

      public IDataSource Delete<TEntity>(Expression<Func<TEntity, bool>> predicate) where TEntity : class
      {
        if (_clearContext)
        {
          _context.SaveChanges();
          _context.Dispose();
          _context = new TDataContext();
          _clearContext = false;
        }

        _source.Delete(_context, _events, predicate);
        _clearContext = true;
        return this;
      }

      public int ExecuteCommand(string sqlCommand, params object[] parameters)
      {
        return _context.Database.ExecuteSqlCommand(sqlCommand, parameters);
      }

      public void Chain(Action<IDataSource> transaction)
      {
        // A nested Chain reuses this instance instead of entering the lock again, which the
        // NoRecursion policy would reject.
        transaction.Invoke(this);
      }
      
      public void AddEventHandler<TEntity>(Func<DataSourceOperation, TEntity, bool> predicate, Action<DataSourceOperation, TEntity> handler)
      {
        _source.AddEventHandler(predicate, handler);
      }

      public void RemoveEventHandler<TEntity>(Action<DataSourceOperation, TEntity> handler)
      {
        _source.RemoveEventHandler(handler);
      }
    }

    #endregion
  }

}
