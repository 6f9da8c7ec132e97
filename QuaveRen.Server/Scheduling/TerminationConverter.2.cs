/*
 * Serializes the abstract Termination to JSON with an added Type property that names its concrete
 * class, and on reading uses that name to rebuild a TerminationByCount or TerminationByEndDate.
 * Both directions run an inner pass with fresh settings whose resolver drops converters on
 * Termination types, so that pass never re-enters this converter. Dates are written as ISO in UTC
 * and read back converted to local time.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace QuaveRen.Server.Scheduling
{
    public class TerminationConverter : JsonConverter
    {
        /// <summary>
        /// Accepted type names, matched ignoring case: the short class names that WriteJson writes,
        /// and assembly-qualified names as they appear in a $type property.
        /// </summary>
        private readonly Dictionary<string, Type> _terminations = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "TerminationByCount", typeof(TerminationByCount) },
            { "TerminationByEndDate", typeof(TerminationByEndDate) },
            { "QuaveRen.Server.Scheduling.TerminationByCount, QuaveRen.Server.Extensibility", typeof(TerminationByCount) },
            { "QuaveRen.Server.Scheduling.TerminationByEndDate, QuaveRen.Server.Extensibility", typeof(TerminationByEndDate) },
        };

        private class CustomContractResolver : DefaultContractResolver
        {
            protected override JsonConverter ResolveContractConverter(Type objectType)
            {
                return typeof(Termination).IsAssignableFrom(objectType)
                    ? null // prevent re-entrance
                    : base.ResolveContractConverter(objectType);
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A first pass with default settings turns the value into a token, and if that token
            // is null nothing is written.
            JToken obj = JToken.FromObject(value);
            if (obj.Type == JTokenType.Null)
                return;
            JsonSerializerSettings settings = new JsonSerializerSettings {
                ContractResolver = new CustomContractResolver(),
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc
            };
            JObject o = JObject.FromObject(obj, JsonSerializer.Create(settings));
            // Appends the concrete class name, so a count of 3 becomes
            // {"Value":3,"Type":"TerminationByCount"}.
            o.Add("Type", value.GetType().Name);
            o.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken obj = JToken.Load(reader);
            if (obj.Type == JTokenType.Null)
                return null;
            JsonSerializerSettings settings = new JsonSerializerSettings {
                ContractResolver = new CustomContractResolver(),
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Local
            };
            JObject o = JObject.FromObject(obj, JsonSerializer.Create(settings));
            // Looks for Type in any letter case first, then $type. With neither present the name
            // is empty and the lookup below fails.
            string concreteTypeName = (o.GetValue("Type", StringComparison.InvariantCultureIgnoreCase) ?? o["$type"] ?? "").ToString();
            Type concreteType;
            // An unknown or missing type name yields null rather than an exception.
            if (!_terminations.TryGetValue(concreteTypeName, out concreteType))
                return null;
            Termination termination = (Termination)Activator.CreateInstance(concreteType);
            JsonSerializer serializer2 = JsonSerializer.Create(settings);
            // Populate copies the JSON members onto the new instance, and the extra Type member is
            // ignored because no property matches it.
            serializer2.Populate(o.CreateReader(), termination);
            return termination;
        }

        public override bool CanConvert(Type objectType)
        {
            // Only strict subclasses qualify, so Termination itself returns false.
            return objectType.IsSubclassOf(typeof(Termination));
        }
    }
}
