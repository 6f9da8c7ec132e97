using System;
using Newtonsoft.Json.Linq;

namespace TeslaDb.Common
{
    public static class Conventions
    {
        /// <summary>The collection of a document type: its name in lower case with an "s" added ("Report" gives "reports").</summary>
        public static string GetCollectionName<T>() => GetCollectionName(typeof(T));

        public static string GetCollectionName(Type type)
        {
            if (type == typeof(JObject)) throw new ArgumentException("JSON documents have no collection of their own.");
            return type.Name.ToLowerInvariant() + "s";
        }
    }
}
