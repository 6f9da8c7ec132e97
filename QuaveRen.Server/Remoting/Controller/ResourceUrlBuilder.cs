/*
 * Reads the TemporaryResourceUrl app setting, returning null when the configuration lacks that
 * key.
 */
using System.Configuration;

namespace QuaveRen.Server.Remoting.Controller
{
    internal static class ResourceUrlBuilder
    {
        internal static string GetTemporaryResourceUrl()
        {
            return ConfigurationManager.AppSettings["TemporaryResourceUrl"];
        }
    }
}
