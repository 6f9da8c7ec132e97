/*
 * Query object that computes a result from an entity IQueryable.
 */
using System.Linq;

namespace QuaveRen.Server.Controller.Data
{
    internal interface IPersistentQuery<TEntity, TResult>
    {
        TResult Execute(IQueryable<TEntity> source);
    }
}
