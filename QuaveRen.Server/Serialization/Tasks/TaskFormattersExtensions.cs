/*
 * Helpers that turn task settings into strings and back. They cover report parameters to and from
 * JSON, extension settings to and from key-ordered JSON, semicolon-joined lists of agents and ids,
 * and typed reads from a string dictionary. Reading is lenient: a failed parse in the typed reads
 * yields a default value, and the parameter JSON reader accepts either of two property spellings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using QuaveRen.Server.Documents;
using QuaveRen.Server.Execution;
using QuaveRen.Server.Implementation;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaveRen.Server.Journal;

namespace QuaveRen.Server.Serialization.Tasks
{
	internal static class TaskFormattersExtensions
	{
		public static IEnumerable<ReportParameter> ConvertJsonToParameters(this string json)
		{
			var converters = new JsonConverter[] { new ReportParametersJsonConverter() };

			// The converter lets each array element use either Name/Domain/Values or
			// _name/_domain/_values.
			return JsonConvert.DeserializeObject<ReportParameter[]>(json, converters);
		}

		public static string ConvertParametersToJson(this IEnumerable<ReportParameter> parameters)
		{
			return JsonConvert.SerializeObject(parameters.ToArray());
		}

		internal static bool TryGetEnumValue<TEnum>(this IDictionary<string, string> dictionary, string key, out TEnum value)
		{
			string enumValue;
			if (!dictionary.TryGetValue(key, out enumValue))
			{
				value = default(TEnum);
				return false;
			}

			try
			{
				// Enum.Parse here is case-sensitive and also accepts numeric text, so "2" parses
				// to the value 2. Any failure gives the default and false.
				value = (TEnum)Enum.Parse(typeof(TEnum), enumValue);
				return true;
			}
			catch
			{
				value = default(TEnum);
				return false;
			}
		}

		public static Dictionary<string, string> ParseExtensionSettings(this string value)
		{
			// LINQ ToDictionary throws if the JSON holds the same key twice.
			return value
				.ConvertFromJson<IEnumerable<KeyValuePair<string, string>>>()
				.ToDictionary(x => x.Key, x => x.Value);
		}

		public static string EncodeExtensionSettings(this IDictionary<string, string> extensionSettings)
		{
			// Empty keys are dropped and the rest are sorted by key, so equal settings encode to
			// the same JSON whatever their insertion order.
			var inputValues =
				extensionSettings
					.Where(x => !string.IsNullOrEmpty(x.Key))
					.OrderBy(x => x.Key);

			return inputValues.ConvertToJson<IEnumerable<KeyValuePair<string, string>>>();
		}

		/// <summary>
		/// The parameters as they make a task's accession code: sorted by name, with dynamic values
		/// evaluated now, as JSON.
		/// </summary>
		public static string GetParametersAccessionCode(this IEnumerable<ReportParameter> parameters)
		{
			// Ordering by name makes the code independent of input order. Because dynamic values
			// use the current local time, the same parameters can give a different code later. A
			// value for which the evaluator returns null is kept as written.
			return JsonConvert.SerializeObject(parameters
				.OrderBy(x => x.Name)
				.Select(x => x.Domain != ReportParameterDomain.Dynamic
					? x
					: new ReportParameter(x.Name, ReportParameterDomain.Values, x.Values
						.Select(v => DynamicDateEvaluator.EvaluateAsString(v, DateTime.Now, DateDomain.DateTime, System.Globalization.CultureInfo.InvariantCulture) ?? v)
						.ToArray())));
		}

		public static string GetAllowedAgentsString(this ITaskDefinition task)
		{
			if (task.AllowedAgents == null)
			{
				return string.Empty;
			}
			return task.AllowedAgents.Select(x => x.ToString()).JoinEscaped(';');
		}

		public static void FillUnitsCollection(this UnitCollection collection, string joinedString)
		{
			// Blank input leaves the collection as it was instead of clearing it.
			if (string.IsNullOrWhiteSpace(joinedString))
				return;
			
			collection.Clear();
			collection.AddRange(joinedString.SplitEscaped(';').Select(x => new Unit(x)));
		}

		public static void FillGuidCollection(this ICollection<Guid> collection, string joinedString)
		{
			if (string.IsNullOrWhiteSpace(joinedString))
				return;

			collection.Clear();

			joinedString.SplitEscaped(';').ForEach(x =>
			{
				Guid id;
				// Entries that are not valid GUIDs are skipped silently.
				if (Guid.TryParse(x, out id))
				{
					collection.Add(id);
				}
			});
		}

		public static T GetValue<T>(this IDictionary<string, string> properties, string key, T defaultValue = default(T))
		{
			string value;
			T parsed;
			if (!properties.TryGetValue(key, out value) || !TryParse(value, out parsed))
			{
				return defaultValue;
			}

			return parsed;
		}

		private static bool TryParse<T>(string value, out T result)
		{
			try
			{
				var underlyingType = Nullable.GetUnderlyingType(typeof (T));

				// For a nullable T the conversion targets the underlying type, e.g. T int? with
				// "5" gives 5. Text that cannot be converted makes GetValue return defaultValue.
				result = (T)Convert.ChangeType(value, underlyingType ?? typeof(T));
				return true;
			}
			catch
			{
				result = default(T);
				return false;
			}
		}

		/// <summary>
		/// Json deserialization helper for report parameters.
		/// Accepts alternative property names.
		/// </summary>
		private class ReportParametersJsonConverter : JsonConverter
		{

			public override bool CanConvert(Type objectType)
			{
				return objectType == typeof(ReportParameter);
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				var parameter = new ReportParameter();

				var jobject = JObject.Load(reader);

				// The name is URL-decoded, e.g. My%20Param becomes My Param, and the domain number
				// is narrowed to a byte before the enum cast.
				parameter.Name = HttpUtility.UrlDecode(ReadProperty<string>(jobject, "Name", "_name"));
				parameter.Domain = (ReportParameterDomain)(byte)ReadProperty<int>(jobject, "Domain", "_domain");

				var jvalues = ReadProperty<JArray>(jobject, "Values", "_values");
				parameter.Values = jvalues.Select(x => x.ToObject<string>()).ToArray();

				return parameter;
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				serializer.Serialize(writer, value);
			}

			private T ReadProperty<T>(JObject jobject, params string[] altNames)
			{
				foreach (string altName in altNames)
				{
					T value = jobject.Value<T>(altName);
					// A value equal to its type's default counts as absent. So a Domain of 0 under
					// Domain falls through to _domain, and yields 0 if that is missing too.
					if (!Equals(default(T), value))
					{
						return value;
					}
				}

				return default(T);
			}
		}
	}
}
