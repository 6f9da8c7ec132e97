/*
 * Downloads a model stream by id from Storage, using the token given at construction, with a null
 * token stored as empty.
 */
using System.IO;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	internal sealed class ModelLoader : IResourceProvider
	{
		private readonly string _authToken;

		public ModelLoader(string authToken)
		{
			_authToken = authToken ?? "";
		}

		public Stream Download(string id)
		{
			var result = Storage.DownloadModel(_authToken, id);
			return result;
		}
	}
}
