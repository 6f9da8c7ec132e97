/*
 * Turns Termination objects to and from JSON with a "Type" discriminator. Writing adds the runtime
 * class's short name, and reading maps that name through _terminations to TerminationByCount or
 * TerminationByEndDate and fills a new instance. Unlike the distribution converter, the
 * serializers here also set date handling: ISO dates in UTC when writing, and conversion to local
 * time when reading, which affects TerminationByEndDate values.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace QuaveRen.Server.Scheduling
{
    
	/// <summary>
	///  Provides JSON serialization for <see cref="Termination" />
	/// </summary>
	public class TerminationConverter : JsonConverter
	{
		/// <summary>
		/// Keys are compared ignoring case. Both the short names written by WriteJson and the
		/// assembly-qualified names are accepted, and any other name makes ReadJson return null.
		/// </summary>
		private readonly Dictionary<string, Type> _terminations = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
		{
			{"TerminationByCount", typeof (TerminationByCount)},
			{"TerminationByEndDate", typeof (TerminationByEndDate)},
			{"QuaveRen.Server.Scheduling.TerminationByCount, QuaveRen.Server.Extensibility", typeof (TerminationByCount)},
			{"QuaveRen.Server.Scheduling.TerminationByEndDate, QuaveRen.Server.Extensibility", typeof (TerminationByEndDate)},
		};

		private class CustomContractResolver : DefaultContractResolver
		{
			protected override JsonConverter ResolveContractConverter(Type objectType)
			{
				// Ignoring converters declared on Termination types keeps the inner serializers
				// from passing those objects back to a converter.
				if (typeof(Termination).IsAssignableFrom(objectType))
					return null;
				return base.ResolveContractConverter(objectType);
			}
		}

		/// <inheritdoc />
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            JToken token = JToken.FromObject(value);
            if (token.Type == JTokenType.Null)
                return;
            // Asks for ISO dates normalised to UTC, so a local end date of 18:00 in a UTC+2 zone
            // would be emitted as 16:00Z.
            var settings = new JsonSerializerSettings
            {
	            ContractResolver = new CustomContractResolver(),
	            DateFormatHandling = DateFormatHandling.IsoDateFormat,
	            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            };
            var jObj = JObject.FromObject(token, JsonSerializer.Create(settings));
            jObj.Add("Type", value.GetType().Name);
            jObj.WriteTo(writer);
        }

		/// <inheritdoc />
		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
                return null;
            // Reading converts dates to local time, the counterpart of the UTC used when writing,
            // so a round trip yields a local DateTime.
            var settings = new JsonSerializerSettings
            {
	            ContractResolver = new CustomContractResolver(),
	            DateFormatHandling = DateFormatHandling.IsoDateFormat,
	            DateTimeZoneHandling = DateTimeZoneHandling.Local,
            };
            var jObj = JObject.FromObject(token, JsonSerializer.Create(settings));
            // As in the distribution converter, "Type" is matched ignoring case, then "$type" is
            // tried; with neither, the empty string finds no entry and null is returned.
            var typeName = (jObj.GetValue("Type", StringComparison.InvariantCultureIgnoreCase) ?? jObj["$type"] ?? "").ToString();
            Type type;
            if (!_terminations.TryGetValue(typeName, out type))
                return null;
            var termination = (Termination) Activator.CreateInstance(type);
            JsonSerializer.Create(settings).Populate(jObj.CreateReader(), termination);
            return termination;
        }

        /// <inheritdoc />
		public override bool CanConvert(Type objectType)
        {
	        // IsSubclassOf is true only for derived classes, so Termination itself is reported as
	        // not convertible.
	        return objectType.IsSubclassOf(typeof(Termination));
        }
    }
}
