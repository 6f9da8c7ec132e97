using System;

using QuaveRen.Server.Controller.Execution;

namespace QuaveRen.Server.Controller.Licensing
{
	/// <summary>
	/// AgentSubject - licensing subject for agent (in distributed licensing)
	/// <remarks>
	/// Some container-independent data.
	/// Some properties can be null - but cannot be implemented by data limitation.
	/// </remarks>
	/// </summary>
	internal class AgentSubject
	{
		/// <summary>
		/// Create instance for <paramref name="agent"/>
		/// </summary>
		/// <param name="agent">Agent</param>
		internal AgentSubject(AgentRegistration agent)
		{
			// Rejecting null here means the properties never dereference a missing registration.
			if (agent == null)
				throw new ArgumentNullException(nameof(agent));

			_agent = agent;
		}

		/// <summary>
		/// The properties read this registration on every access instead of copying values at
		/// construction.
		/// </summary>
		private readonly AgentRegistration _agent;

		/// <summary>
		/// Agent Id
		/// </summary>
		public Guid Id => _agent.Id;

		/// <summary>
		/// Agent name - just Id for now
		/// </summary>
		public string Name => _agent.Id.ToString();

		/// <summary>
		/// Agent version  - used for activation screen only
		/// </summary>
		public string Version => _agent.AgentVersion;
	}
}
