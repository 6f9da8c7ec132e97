/*
 * Exposes a predicate expression of the same type IDataSource.Update and Delete take.
 */
using System;
using System.Linq.Expressions;

namespace QuaveRen.Server.Controller.Data
{
    internal interface IPredicateQuery<TEntity>
    {
        Expression<Func<TEntity, bool>> Predicate { get; }
    }
}
