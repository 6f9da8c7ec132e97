using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuaveRen.Server
{
    /// <summary>
    /// Small helpers used all over the server: null-safe access, ForEach over sequences and
    /// case-insensitive reads from JSON objects.
    /// </summary>
    public static class CommonExtensions
    {
        public static TResult IfNotNull<T, TResult>(this T value, Func<T, TResult> selector, TResult @default = default(TResult))
        {
            return value == null ? @default : selector(value);
        }

        public static void IfNotNull<T>(this T value, Action<T> action)
        {
            if (value != null)
            {
                action(value);
            }
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// The value of the key, or the default value of its type when the key is missing.
        /// </summary>
        public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }

        /// <summary>
        /// Converts text (such as a query string value) to <typeparamref name="T"/>: enums by name,
        /// other types by their invariant text form.
        /// </summary>
        public static T ToType<T>(this string value)
        {
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return type.IsEnum
                ? (T)Enum.Parse(type, value, true)
                : (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the property of the given name, whatever its case, as <typeparamref name="T"/>;
        /// a missing or null property gives <paramref name="default"/>.
        /// </summary>
        public static T GetValueIgnoreCase<T>(this JObject jobject, string name, T @default = default(T))
        {
            var token = jobject?.GetValue(name, StringComparison.OrdinalIgnoreCase);
            return token == null || token.Type == JTokenType.Null ? @default : token.ToObject<T>();
        }
    }
}
