using Microsoft.Owin;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage
{
    internal static class Extensions
    {
        /// <summary>
        /// Returns defaultValue when the key is absent or its value is empty; otherwise the string is
        /// converted with ToType.
        /// </summary>
        public static T Get<T>(this IReadableStringCollection collection, string key, T defaultValue)
        {
            var value = collection.Get(key);
            return !string.IsNullOrEmpty(value) ? value.ToType<T>() : defaultValue;
        }
    }
}
