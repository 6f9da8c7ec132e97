namespace QuaveRen.Server.Implementation
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;

	using QuaveRen.Server.Execution;

	/// <summary>
	/// The test connection task.
	/// </summary>
	[Serializable]
	public class TestConnectionTask : ITaskDefinition
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TestConnectionTask" /> class.
		/// </summary>
		public TestConnectionTask()
		{
			// Created here because the setter is private. Callers fill this collection rather than
			// replace it.
			AllowedAgents = new Collection<Guid>();
		}

		/// <summary>
		/// Gets or sets the data provider.
		/// </summary>
		/// <value>
		/// The data provider.
		/// </value>
		public string DataProvider
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the connection string.
		/// </summary>
		/// <value>
		/// The connection string.
		/// </value>
		public string ConnectionString
		{
			// The class is serializable, so any credentials written into this string are carried
			// with the task.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance uses integrated security.
		/// </summary>
		/// <value>
		/// <c>True</c> if this instance uses integrated security; otherwise, <c>false</c>.
		/// </value>
		public bool IntegratedSecurity
		{
			// Defaults to false. This class does not reconcile it with credentials in
			// ConnectionString.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the user context.
		/// </summary>
		/// <value>
		/// The user context.
		/// </value>
		public string UserContext
		{
			get;
			set;
		}

		/// <summary>
		/// Gets the allowed agents.
		/// </summary>
		/// <value>
		/// The allowed agents.
		/// </value>
		public ICollection<Guid> AllowedAgents
		{
			get;
			private set;
		}
	}
}
