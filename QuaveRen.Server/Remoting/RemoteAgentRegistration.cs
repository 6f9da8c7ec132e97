using System;
using QuaveRen.Server.Execution;

namespace QuaveRen.Server.Remoting
{
	/// <summary>
	/// Represents remote agent registration.
	/// </summary>
	public class RemoteAgentRegistration : IAgentRegistration
	{
	    private readonly Guid _id;

	    /// <summary>
        /// Instantiates a new instance of a remote agent registration.
	    /// </summary>
	    /// <param name="id"></param>
	    public RemoteAgentRegistration(Guid id)
	    {
	        // The id is stored unchecked, so Guid.Empty is accepted. SubjectFactory.GetAgentId
	        // returns this value unchanged.
	        _id = id;
	    }
	    
        /// <summary>
        ///     An id of a registration. Internal logic uses this id to create a 
        ///     unique id to describe an account in security provider.
        /// </summary>
        public Guid Id
        {
            get { return _id; }
        }
    }
}
