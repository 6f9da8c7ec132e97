/*
 * Entity store abstraction: Query applies a caller's LINQ function to an IQueryable, while Insert,
 * Update and Delete return the source so calls can be chained. Handlers can be attached per entity
 * type to observe changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Kinds of change passed to handlers registered through AddEventHandler.
    /// </summary>
    internal enum DataSourceOperation
    {
        Insert,
        Update,
        Delete
    }

    internal interface IDataSource
    {
        TResult Query<TEntity, TResult>(Func<IQueryable<TEntity>, TResult> query) where TEntity : class;

        IDataSource Insert<TEntity>(IEnumerable<TEntity> entities) where TEntity : class;

        /// <summary>
        /// The action mutates each entity that matches the predicate; CacheController sets priority
        /// and expiration this way.
        /// </summary>
        IDataSource Update<TEntity>(Expression<Func<TEntity, bool>> predicate, Action<TEntity> action) where TEntity : class;

        IDataSource Delete<TEntity>(Expression<Func<TEntity, bool>> predicate) where TEntity : class;

        void Chain(Action<IDataSource> transaction);

        int ExecuteCommand(string sqlCommand, params object[] parameters);

        void AddEventHandler<TEntity>(Func<DataSourceOperation, TEntity, bool> predicate, Action<DataSourceOperation /* Operation */, TEntity /* Entity */> handler);

        void RemoveEventHandler<TEntity>(Action<DataSourceOperation /* Operation */, TEntity /* Entity */> handler);
    }
}
