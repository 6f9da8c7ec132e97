/*
 * Converts connection-test tasks to and from a string property map, writing every entry itself
 * instead of chaining to the base formatter. Reading first runs base reading, then fills each
 * connection field from its key. Writing yields the allowed agents and connection fields for a
 * full save, or a single random entry for an accession request.
 */
using System.Collections.Generic;
using QuaveRen.Server.Serialization.Tasks;

namespace QuaveRen.Server.Implementation
{
	internal class TestConnectionTaskFormatter : TaskDefinitionFormatter<TestConnectionTask>
	{
		private const string DataProviderProperty = "DataProvider";
		private const string IntegratedSecurityProperty = "IntegratedSecurity";
		private const string ConnectionStringProperty = "ConnectionString";

		protected const string UserContextProperty = "UserContext";

		public override string TaskTypeName
		{
			get { return "TestConnection"; }
		}

		protected override void SetProperties(TestConnectionTask task, IDictionary<string, string> properties)
		{
			base.SetProperties(task, properties);
			task.DataProvider = properties.GetValue<string>(DataProviderProperty);
			task.ConnectionString = properties.GetValue<string>(ConnectionStringProperty);
			task.IntegratedSecurity = properties.GetValue<bool>(IntegratedSecurityProperty);
			task.UserContext = properties.GetValue<string>(UserContextProperty);
		}

		protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(TestConnectionTask task, bool isAccession)
		{
			// The accession entry has an empty key and a freshly generated GUID, so its value
			// differs on every call.
			if (isAccession)
			{
				yield return new KeyValuePair<string, string>(string.Empty, System.Guid.NewGuid().ToString());
				yield break;
			}
			else
			{
				// A null allowed-agents string is written as an empty string.
				yield return new KeyValuePair<string, string>("AllowedAgents", task.GetAllowedAgentsString() ?? string.Empty);
			}

			// Reached only on the non-accession path, since the accession branch ends with yield
			// break.
			yield return new KeyValuePair<string, string>(DataProviderProperty, task.DataProvider ?? string.Empty);
			yield return new KeyValuePair<string, string>(ConnectionStringProperty, task.ConnectionString ?? string.Empty);
			yield return new KeyValuePair<string, string>(IntegratedSecurityProperty, task.IntegratedSecurity.ToString());
			yield return new KeyValuePair<string, string>(UserContextProperty, task.UserContext);
		}
	}
}
