/*
** ModelLoader class
** Class for loading models as stream.
*/
using System.IO;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    /// <summary>
    /// Model resource provider that passes its stored token and the requested id to
    /// Storage.DownloadModel.
    /// </summary>
    internal sealed class ModelLoader : IResourceProvider
    {
        private readonly string _authToken;

        public ModelLoader(string authToken)
        {
            // A null token is stored as an empty string.
            _authToken = authToken ?? "";
        }

        public Stream Download(string id)
        {
            return Storage.DownloadModel(_authToken, id);
        }
    }
}
