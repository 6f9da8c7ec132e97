using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Enumerates data source operations.
    /// </summary>
    internal enum DataSourceOperation
    {
        /// <summary>
        /// Passed to event handlers so a single handler can tell which change happened to the
        /// entity.
        /// </summary>
        Insert,
        Update,
        Delete
    }

    /// <summary>
    /// Exposes the interface providing a simple representation of a data source.
    /// </summary>
    internal interface IDataSource
    {
        /// <summary>
        /// Provides the query functionality, allowing to use LINQ queries to examine source data.
        /// </summary>
        /// <typeparam name="TEntity">Type of entity to query.</typeparam>
        /// <typeparam name="TResult">Type of the returned value.</typeparam>
        /// <param name="query">A query to execute against a data source data.</param>
        /// <returns></returns>
        TResult Query<TEntity, TResult>(Func<IQueryable<TEntity>, TResult> query);

        /// <summary>
        /// Provides the insertion functionality, allowing to use LINQ queries to add data.
        /// </summary>
        /// <typeparam name="TEntity">Type of entity to insert.</typeparam>
        /// <param name="entities">The collection of entities to be inserted.</param>
        /// <returns>The data source object that calls the method.</returns>
        IDataSource Insert<TEntity>(IEnumerable<TEntity> entities);

        /// <summary>
        /// Provides the update functionality, allowing to use LINQ queries to change the specified data.
        /// </summary>
        /// <typeparam name="TEntity">Type of entity to update.</typeparam>
        /// <param name="predicate">A LINQ expression representing a query to the data to be changed.</param>
        /// <param name="action">An action to perform for each specifeid lement unless is changed.</param>
        /// <returns>The data source object that calls the method.</returns>
        IDataSource Update<TEntity>(Expression<Func<TEntity, Boolean>> predicate, Action<TEntity> action);

        /// <summary>
        /// Provides the delete functionality, allowing to use LINQ queries to delete the specified data.
        /// </summary>
        /// <typeparam name="TEntity">Type of entity to update.</typeparam>
        /// <param name="predicate">A LINQ expression representing a query to the data to be deleted.</param>
        /// <returns>The data source object that calls the method.</returns>
        IDataSource Delete<TEntity>(Expression<Func<TEntity, Boolean>> predicate);

        /// <summary>
        /// Provides the transaction functionality, allowing to commit data if the execution of the chained method returns without an error.
        /// </summary>
        /// <param name="transaction">The actions that need to be committed.</param>
        void Chain(Action<IDataSource> transaction);

        /// <summary>
        /// Subscribes an event handler to the event found by the predicate if such event is found.
        /// </summary>
        /// <typeparam name="TEntity">Associated entity type.</typeparam>
        /// <param name="predicate">The predicate that must evaluate to event handler location.</param>
        /// <param name="handler">Handler to subscribe.</param>
        void AddEventHandler<TEntity>(Func<DataSourceOperation, TEntity, Boolean> predicate, Action<DataSourceOperation, TEntity> handler);

        /// <summary>
        /// Unsubscribes an event handler from any event to which it may be subscribed.
        /// </summary>
        /// <typeparam name="TEntity">Associated entity type.</typeparam>
        /// <param name="handler">Handler to unsubscribe.</param>
        void RemoveEventHandler<TEntity>(Action<DataSourceOperation, TEntity> handler);
    }
}
