using System;

namespace QuaveRen.Server.Controller.Execution
{
    /// <summary>
    /// Defines a method to create a typed agent client by the specified agent identifier.
    /// </summary>
    internal interface IAgentClientFactory
    {
        /// <summary>
        /// Creates an instance of the typed agent client.
        /// </summary>
        /// <typeparam name="TClient">Type of agent client to create.</typeparam>
        /// <param name="id">Agent identifier.</param>
        /// <returns>An instance of the typed agent client.</returns>
        TClient Create<TClient>(Guid id) where TClient : class; 
    }
}
