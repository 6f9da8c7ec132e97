/*
 * Creates a client of the requested class type for the agent with the given Guid.
 */
using System;

namespace QuaveRen.Server.Controller.Execution
{
    internal interface IAgentClientFactory
    {
        TClient Create<TClient>(Guid id) where TClient : class;
    }
}
