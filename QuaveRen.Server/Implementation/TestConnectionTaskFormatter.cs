/*
 * Maps a TestConnectionTask to and from a string dictionary under the type name "TestConnection".
 * The task carries a data provider, a connection string, an integrated-security flag and a user
 * context. SetProperties reads these after the base class runs. EnumerateProperties yields them,
 * except in accession mode, where it yields only one entry.
 */
using System;
using System.Collections.Generic;
using QuaveRen.Server.Serialization;
using QuaveRen.Server.Serialization.Tasks;
using Newtonsoft.Json;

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

			task.DataProvider = properties.GetValue(DataProviderProperty, (string)null);
			task.ConnectionString = properties.GetValue(ConnectionStringProperty, (string)null);
			// False is passed as the fallback, the counterpart of the "True" or "False" text that
			// bool.ToString writes below.
			task.IntegratedSecurity = properties.GetValue(IntegratedSecurityProperty, false);
			task.UserContext = properties.GetValue<string>(UserContextProperty, null);
		}

		protected override IEnumerable<KeyValuePair<string, string>> EnumerateProperties(TestConnectionTask task, bool isAccession)
		{
			// In accession mode the single entry has an empty key and a fresh GUID as its value,
			// so two enumerations of the same task give different output.
			if (isAccession)
			{
				// others are the same for any task
				yield return new KeyValuePair<string, string>(string.Empty, Guid.NewGuid().ToString());
				yield break;
			}

			yield return new KeyValuePair<string, string>(AllowedAgentsProperty, task.GetAllowedAgentsString() ?? string.Empty);
			yield return new KeyValuePair<string, string>(DataProviderProperty, task.DataProvider ?? string.Empty);
			yield return new KeyValuePair<string, string>(ConnectionStringProperty, task.ConnectionString ?? string.Empty);
			yield return new KeyValuePair<string, string>(IntegratedSecurityProperty, task.IntegratedSecurity.ToString());
			// UserContext is written as is, so a null context yields a null value, unlike the
			// fields above, which fall back to empty strings.
			yield return new KeyValuePair<string, string>(UserContextProperty, task.UserContext);
		}
	}
}
