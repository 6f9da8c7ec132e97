// Stand-in for the Windows Installer host's API (WiX DTF): the session the installer hands to a
// custom action. The host that creates it fills the properties, features and components; Log
// writes to the host's TextWriter.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Deployment.WindowsInstaller
{
	public class Session
	{
		private readonly Dictionary<string, string> properties = new Dictionary<string, string>();
		private readonly TextWriter log;

		public Session(TextWriter log)
		{
			this.log = log;
			Database = new Database();
			Features = new List<FeatureInfo>();
			Components = new List<ComponentInfo>();
		}

		/// <summary>
		/// A property that is not set reads as an empty string; setting null or empty removes it.
		/// </summary>
		public string this[string property]
		{
			get
			{
				string value;
				return properties.TryGetValue(property, out value) ? value : string.Empty;
			}
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					properties.Remove(property);
				}
				else
				{
					properties[property] = value;
				}
			}
		}

		/// <summary>
		/// The "CustomActionData" property read as key=value pairs.
		/// </summary>
		public CustomActionData CustomActionData
		{
			get { return new CustomActionData(this["CustomActionData"]); }
		}

		public Database Database { get; private set; }

		public IList<FeatureInfo> Features { get; private set; }

		public IList<ComponentInfo> Components { get; private set; }

		public void Log(string msg)
		{
			log.WriteLine(msg);
		}

		public void Log(string format, params object[] args)
		{
			log.WriteLine(format, args);
		}
	}
}
