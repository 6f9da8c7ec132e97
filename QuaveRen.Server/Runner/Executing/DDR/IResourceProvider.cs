/*
 * Downloads a resource by its id and returns it as a stream.
 */
using System.IO;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    internal interface IResourceProvider
    {
        Stream Download(string id);
    }
}
