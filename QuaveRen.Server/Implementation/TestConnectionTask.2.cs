/*
 * Describes a data-source connection check: provider, connection string, integrated-security flag,
 * a user context, and the agents allowed to run it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Implementation
{
	[Serializable]
	public class TestConnectionTask : ITaskDefinition
	{
		public TestConnectionTask()
		{
			AllowedAgents = new Collection<Guid>();
		}

		public string DataProvider { get; set; }
		public string ConnectionString { get; set; }
		public bool IntegratedSecurity { get; set; }
		public string UserContext { get; set; }

		public ICollection<Guid> AllowedAgents { get; private set; }
	}
}
