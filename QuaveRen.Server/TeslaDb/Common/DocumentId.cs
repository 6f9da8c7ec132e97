using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace TeslaDb.Common
{
    /// <summary>
    /// The identifier of a stored document. It is written to JSON as a plain string.
    /// </summary>
    [Serializable]
    [JsonConverter(typeof(DocumentIdJsonConverter))]
    public sealed class DocumentId : IEquatable<DocumentId>
    {
        /// <summary>The empty id, used where no document is meant.</summary>
        public static readonly DocumentId Null = new DocumentId(string.Empty);

        private readonly string _value;

        public DocumentId(string value)
        {
            _value = value ?? string.Empty;
        }

        public bool IsNull => _value.Length == 0;

        public static implicit operator DocumentId(string value) => value == null ? null : new DocumentId(value);

        public static explicit operator string(DocumentId id) => id?._value;

        /// <summary>A null reference and <see cref="Null"/> are the same: no document.</summary>
        public static bool operator ==(DocumentId a, DocumentId b)
        {
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null) || b.IsNull;
            return a.Equals(b);
        }

        public static bool operator !=(DocumentId a, DocumentId b) => !(a == b);

        public bool Equals(DocumentId other) =>
            ReferenceEquals(other, null) ? IsNull : string.Equals(_value, other._value, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is DocumentId id ? Equals(id) : obj == null && IsNull;

        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(_value);

        public override string ToString() => _value;
    }

    internal sealed class DocumentIdJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(DocumentId);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            return new DocumentId(Convert.ToString(reader.Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var id = (DocumentId)value;
            if (id == null) writer.WriteNull();
            else writer.WriteValue(id.ToString());
        }
    }

    public static class DocumentIdExtensions
    {
        /// <summary>True when the id is one of the given ids.</summary>
        public static bool In(this DocumentId id, IEnumerable<DocumentId> ids) => ids != null && ids.Contains(id);

        /// <summary>True when the id is none of the given ids.</summary>
        public static bool NotIn(this DocumentId id, IEnumerable<DocumentId> ids) => !id.In(ids);

        /// <summary>True when the given id is none of these ids.</summary>
        public static bool NotIn(this IEnumerable<DocumentId> ids, DocumentId id) => !id.In(ids);
    }
}
