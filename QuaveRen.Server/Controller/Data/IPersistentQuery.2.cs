using System;
using System.Linq;
using System.Linq.Expressions;

namespace QuaveRen.Server.Controller.Data
{
    /// <summary>
    /// Gets LINQ query object. Allows to get predicate query if an object is based on one.
    /// </summary>
    /// <typeparam name="TEntity">Type of entity that query is based on.</typeparam>
    internal interface IPredicateQuery<TEntity>
    {
        /// <summary>
        /// Gets the LINQ expression defining the predicate associated with an object.
        /// </summary>
        Expression<Func<TEntity, bool>> Predicate { get; }
    }

    /// <summary>
    /// Defines methods to execute query against a source collection.
    /// </summary>
    /// <typeparam name="TEntity">Type of entity to query.</typeparam>
    /// <typeparam name="TResult">Type of the result value.</typeparam>
    internal interface IPersistentQuery<TEntity, TResult>
    {
        /// <summary>
        /// Executes query object against a specified collection and returns execution result.
        /// </summary>
        /// <param name="source">A collection of entity to query against.</param>
        /// <returns>Query execution result.</returns>
        TResult Execute(IQueryable<TEntity> source);
    }
}
