/*
 * Takes a sequence of resource descriptions and acts on all of them through one call.
 */
using System.Collections.Generic;
using QuaveRen.Server.Runner.Executing;

namespace QuaveRen.Server.Runner.Distributing
{
    internal interface IDistributor
    {
        void Execute(IEnumerable<ResourceInfo> resources);
    }
}
