using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace TeslaDb.Linq
{
    /// <summary>
    /// The query face of a collection: LINQ over the values the user may read, evaluated in memory
    /// by a full scan each time the query is enumerated.
    /// </summary>
    public abstract class DocumentQuery<T> : IQueryable<T>
    {
        private IQueryable<T> _query;

        /// <summary>The values the query runs over, read anew on every enumeration.</summary>
        protected abstract IEnumerable<T> ReadValues();

        private IQueryable<T> Query => _query ?? (_query = new Values(this).AsQueryable());

        public Expression Expression => Query.Expression;

        public Type ElementType => typeof(T);

        public IQueryProvider Provider => Query.Provider;

        public IEnumerator<T> GetEnumerator() => ReadValues().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private sealed class Values : IEnumerable<T>
        {
            private readonly DocumentQuery<T> _owner;

            public Values(DocumentQuery<T> owner)
            {
                _owner = owner;
            }

            public IEnumerator<T> GetEnumerator() => _owner.ReadValues().GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
