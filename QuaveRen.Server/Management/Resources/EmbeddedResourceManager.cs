/*
 * Builds virtual paths for resources in this assembly. The resource provider is given an adapter
 * that looks up token strings in the SR resources under SR's current culture.
 */
using System.Globalization;
using System.Resources;

namespace QuaveRen.Server.Management.Resources
{
	sealed class EmbeddedResourceManager
	{
		public static string GetVirtualPath(string resource)
		{
			return ResourceVirtualPathProvider.GetVirtualPath(resource, new ResourceManagerAdapter());
		}

		private class ResourceManagerAdapter : IResourceManager
		{
			private static ResourceManager ResourceManager
			{
				get { return SR.ResourceManager; }
			}

			private static CultureInfo Culture
			{
				get { return SR.Culture; }
			}

			public string GetString(string resourceKey)
			{
				return ResourceManager.GetString(resourceKey, Culture);
			}
		}
	}
}
