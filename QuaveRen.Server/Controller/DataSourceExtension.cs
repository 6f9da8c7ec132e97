/*
 * Wraps a single entity in a one-element array and passes it to the data source's batch Insert,
 * returning what that call returns.
 */
using System;

namespace QuaveRen.Server.Controller
{
    internal static class DataSourceExtension
    {
        /// <summary>
        /// Inserts one entity.
        /// </summary>
        public static Data.IDataSource Insert<TEntity>(this Data.IDataSource source, TEntity entity) where TEntity : class
        {
            if (source == null)
                throw new ArgumentNullException("source");

            return source.Insert(new[] { entity });
        }
    }
}
