// Stand-in for the Owin library (namespace Owin), which is not served: the application builder the
// REST code registers its middleware with. Written from the server's calls only.
using System;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    /// <summary>Collects the middleware of an application; a host runs them in the order added.</summary>
    public interface IAppBuilder
    {
        /// <summary>Adds a middleware: it gets the request context and the rest of the pipeline.</summary>
        IAppBuilder Use(Func<IOwinContext, Func<Task>, Task> middleware);
    }
}
