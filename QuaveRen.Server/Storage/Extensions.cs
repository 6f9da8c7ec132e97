using Microsoft.Owin;
using TeslaDb.Common;

namespace QuaveRen.Server.Storage
{
    internal static class Extensions
    {
        /// <summary>
        /// Returns defval when the key is absent or its value is empty; otherwise the string is
        /// converted with ToType.
        /// </summary>
        public static T Get<T>(this IReadableStringCollection collection, string key, T defval)
        {
            var obj = collection.Get(key);
            return !string.IsNullOrEmpty(obj) ? obj.ToType<T>() : defval;
        }
    }
}
