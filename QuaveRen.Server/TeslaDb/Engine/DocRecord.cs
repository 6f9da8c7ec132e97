using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TeslaDb.Common;

namespace TeslaDb.Engine
{
    /// <summary>
    /// One stored version of a document as the engine keeps it: the value as JSON text and the
    /// store's data about it. Records are never changed once made; a write makes a new one.
    /// </summary>
    internal sealed class DocRecord
    {
        public string Id;
        public long Seq;
        public string Collection;
        public int Version;
        public string Json;
        public AccessControlEntry[] Acl;
        public DocumentStatus Status;
        public DateTime Created;
        public string CreatedBy;
        public DateTime Modified;
        public string ModifiedBy;
        public string Comment;

        public DocRecord Copy() => (DocRecord)MemberwiseClone();
    }

    /// <summary>The one way values are turned into JSON and back.</summary>
    internal static class Json
    {
        private static readonly JsonSerializer Serializer = JsonSerializer.CreateDefault();

        public static JObject ToJObject(object value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            var json = value as JObject;
            return json != null ? (JObject)json.DeepClone() : JObject.FromObject(value, Serializer);
        }

        public static T ToValue<T>(string json)
        {
            var obj = JObject.Parse(json);
            if (typeof(T) == typeof(JObject)) return (T)(object)obj;
            return obj.ToObject<T>(Serializer);
        }

        public static string Write(JToken token) => token.ToString(Formatting.None);

        public static string WriteAcl(AccessControlEntry[] acl) => JsonConvert.SerializeObject(acl ?? new AccessControlEntry[0]);

        public static AccessControlEntry[] ReadAcl(string json) =>
            string.IsNullOrEmpty(json) ? new AccessControlEntry[0] : JsonConvert.DeserializeObject<AccessControlEntry[]>(json);
    }
}
