/*
 * Conditional-add helpers for the audit column maps. AddIfNotEmpty skips null or empty strings, so
 * missing values become omitted columns. A duplicate key still throws from the underlying Add.
 */
using System;
using System.Collections.Generic;

namespace QuaveRen.Server.Auditing
{
    internal static class DictionaryExtensions
    {
        internal static void AddIfValue<TKey, TValue>(this IDictionary<TKey, TValue> dest, TKey key, TValue value, Func<TValue, bool> condition)
        {
            if (condition(value))
            {
                dest.Add(key, value);
            }
        }

        internal static void AddIfNotEmpty<TKey>(this IDictionary<TKey, object> dest, TKey key, string value)
        {
            dest.AddIfValue(key, value, val => !string.IsNullOrEmpty((string)val));
        }
    }
}
