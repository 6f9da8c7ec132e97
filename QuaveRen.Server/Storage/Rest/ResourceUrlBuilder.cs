/*
 * Supplies the temporary resource base URL from app settings and a format template for links built
 * from it.
 */
using System.Configuration;

namespace QuaveRen.Server.Storage.Rest
{
    static class ResourceUrlBuilder
    {
        internal static string GetTemporaryResourceUrl() => ConfigurationManager.AppSettings["TemporaryResourceUrl"];

        /// <summary>
        /// Placeholder order differs from URL order: {3} is the base URL, {0} Accession, {1} Name,
        /// {2} Salt.
        /// </summary>
        internal static string GetUrlTemplate() => "{3}?Accession={0}&Salt={2}&Name={1}";
    }
}
