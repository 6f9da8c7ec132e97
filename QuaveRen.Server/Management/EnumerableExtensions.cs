/*
 * Sorts a sequence by a property named at run time, written as "Name" or "Name DESC", using
 * reflection. The generic overload reads the property from each item. The envelope overload looks
 * in document info, then the envelope, then the wrapped value. When orderBy is null or names no
 * public property, the source comes back unsorted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeslaDb.Common;

namespace QuaveRen.Server.Management
{
    internal static class EnumerableExtensions
    {
        public static IEnumerable<TSource> SortBy<TSource>(this IEnumerable<TSource> source,
            string orderBy)
        {
            if (orderBy != null)
            {
                var stringSeparators = new[] { ' ' };
                var parts = orderBy.Split(stringSeparators);
                var propertyName = parts[0];
                // DESC needs exactly two parts and an exact, case-sensitive match. "Name desc"
                // sorts ascending, and so does "Name  DESC", which the double space splits into
                // three parts.
                var order = (parts.Length == 2) && (parts[1] == "DESC") ? "DESC" : "ASC";
                var property = typeof (TSource).GetProperty(propertyName);
                if (property != null)
                {
                    Func<TSource, object> keySelector =
                        x => property.GetValue(x, null);
                    if (order == "ASC")
                    {
                        return source.OrderBy(keySelector);
                    }
                    return source.OrderByDescending(keySelector);
                }
            }
            return source;
        }

        public static IEnumerable<IDocumentEnvelope<T>> SortBy<T>(
            this IEnumerable<IDocumentEnvelope<T>> source,
            string orderBy)
        {
            if (orderBy == null)
            {
                return source;
            }
            var parts = orderBy.Split(new[] { ' ' });
            var propertyName = parts[0];
            Func<IDocumentEnvelope<T>, object> keySelector = null;

            // Metadata and envelope properties win over a property of the same name on the
            // document value. For the value's property, the key is read from x.Value instead of x.
            var property = typeof (IDocumentInfo).GetProperty(propertyName) ??
                           typeof(IDocumentEnvelope<T>).GetProperty(propertyName);
            if (property != null)
            {
                keySelector = x => property.GetValue(x, null);
            }
            else
            {
                property = typeof(T).GetProperty(propertyName);
                if (property != null)
                {
                    keySelector = x => property.GetValue(x.Value, null);
                }
            }

            if (keySelector == null)
            {
                return source;
            }
            var order = (parts.Length == 2) && (parts[1] == "DESC") ? "DESC" : "ASC";
            // String keys compare case-insensitively under the invariant culture, so "apple" and
            // "Apple" sort together. Other property types use the default comparer on the boxed
            // value.
            if (property.PropertyType == typeof(string))
            {
                var comparer = StringComparer.Create(CultureInfo.InvariantCulture, true);
                Func<IDocumentEnvelope<T>, string> stringKeySelector = x => (string)keySelector(x);
                if (order == "ASC")
                {
                    return source.OrderBy(stringKeySelector, comparer);
                }
                return source.OrderByDescending(stringKeySelector, comparer);
            }

            if (order == "ASC")
            {
                return source.OrderBy(keySelector);
            }
            return source.OrderByDescending(keySelector);
        }
    }
}
