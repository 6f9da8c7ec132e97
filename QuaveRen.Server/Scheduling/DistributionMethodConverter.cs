/*
 * Turns DistributionMethod objects to and from JSON with a "Type" discriminator. WriteJson
 * serializes the value and adds a "Type" property holding the runtime class's short name. ReadJson
 * reads that property, or "$type", maps it through _distributions to a concrete class, then
 * creates an instance and fills it from the same JSON. Both directions use serializers built with
 * CustomContractResolver, so the inner serializer handles the members of these types directly.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace QuaveRen.Server.Scheduling
{
	/// <summary>
	///  Provides JSON serialization for <see cref="DistributionMethod" />
	/// </summary>
	public class DistributionMethodConverter : JsonConverter
	{
		/// <summary>
		/// Only these subclasses are recognised. Any other Type value makes ReadJson return null.
		/// </summary>
		private readonly Dictionary<string, Type> _distributions = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
		{
			{"EMailDistribution", typeof (EMailDistribution)},
			{"FileShareDistribution", typeof (FileShareDistribution)},
			{"DistributionChain", typeof (DistributionChain)},
			{"QuaveRen.Server.Scheduling.EMailDistribution, QuaveRen.Server.Extensibility", typeof (EMailDistribution)},
			{"QuaveRen.Server.Scheduling.FileShareDistribution, QuaveRen.Server.Extensibility", typeof (FileShareDistribution)},
		};

		private class CustomContractResolver : DefaultContractResolver
		{
			protected override JsonConverter ResolveContractConverter(Type objectType)
			{
				// Returning null for any DistributionMethod type drops converters declared by
				// attribute on those types, so the nested serializers write and fill their members
				// plainly instead of handing them to a converter again.
				if (typeof(DistributionMethod).IsAssignableFrom(objectType))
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
            var jObj = JObject.FromObject(token, JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new CustomContractResolver() }));
            // Adds the short class name, for example "EMailDistribution", which ReadJson looks up
            // again to pick the class.
            jObj.Add("Type", value.GetType().Name);
            jObj.WriteTo(writer);
        }

		/// <inheritdoc />
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.Load(reader);
			if (token.Type == JTokenType.Null)
				return null;
            var jObj = JObject.FromObject(token, JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new CustomContractResolver() }));
            // "Type" is matched ignoring case, then "$type" is tried; with neither, the empty
            // string finds no entry and null is returned below. Because _distributions also
            // ignores case, "filesharedistribution" resolves too.
            var typeName = (jObj.GetValue("Type", StringComparison.InvariantCultureIgnoreCase) ?? jObj["$type"] ?? "").ToString();
            Type type;
            if (!_distributions.TryGetValue(typeName, out type))
                return null;
            var distribution = (DistributionMethod)Activator.CreateInstance(type);
            // A fresh serializer fills the new instance of the mapped class, so the caller's
            // serializer settings do not apply here.
            JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new CustomContractResolver() }).Populate(jObj.CreateReader(), distribution);
            return distribution;
        }

        /// <inheritdoc />
        public override bool CanConvert(Type objectType)
        {
            // Accepts DistributionMethod itself as well as every subclass.
            return typeof(DistributionMethod).IsAssignableFrom(objectType);
	    }
    }
}
