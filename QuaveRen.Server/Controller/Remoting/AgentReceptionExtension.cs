/*
 * Converts agent registrations between the remoting contract, which carries the id as a string,
 * and the Guid-based registration form.
 */
using QuaveRen.Server.Execution;
using QuaveRen.Server.Remoting;
using QuaveRen.Server.Remoting.Controller;
using System;

namespace QuaveRen.Server.Controller.Remoting
{
	/// <summary>
	/// AgentReception-realated items conversion tools.
	/// </summary>
	internal static class AgentReceptionExtension
	{
		public static RemoteAgentRegistration FromDataContract(this AgentRegistration registration)
		{
			// new Guid throws if the contract's Id is null or not a valid Guid string.
			return new RemoteAgentRegistration(new Guid(registration.Id));
		}

		public static AgentRegistration ToDataContract(this IAgentRegistration registration)
		{
			return new AgentRegistration 
			{
				Id = registration.Id.ToString()
			};
		}
	}
}
