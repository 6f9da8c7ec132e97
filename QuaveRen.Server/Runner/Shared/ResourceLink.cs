using System;
using System.Text.RegularExpressions;

namespace QuaveRen.Server
{
    /// <summary>
    /// A link to a document in server storage, written "server:///&lt;type&gt;/&lt;id&gt;" with the
    /// type in lower case, e.g. "server:///reports/5a3b".
    /// </summary>
    public sealed class ResourceLink
    {
        private const string Scheme = "server";
        private static readonly Regex LinkPattern = new Regex(@"^server:///(?<type>[^/]+)/(?<id>.+)$", RegexOptions.IgnoreCase);
        private static readonly Regex SchemaPattern = new Regex(@"^[A-Za-z][A-Za-z0-9+.\-]*:");

        private ResourceLink(bool isValid, ResourceLinkType type, string id)
        {
            IsValid = isValid;
            Type = type;
            Id = id;
        }

        /// <summary>
        /// False when the text resolved was not a storage link.
        /// </summary>
        public bool IsValid { get; private set; }

        public ResourceLinkType Type { get; private set; }

        public string Id { get; private set; }

        public static ResourceLink Create(ResourceLinkType type, string id)
        {
            return new ResourceLink(true, type, id);
        }

        /// <summary>
        /// Reads a storage link; any other text gives a link that is not valid.
        /// </summary>
        public static ResourceLink Resolve(string link)
        {
            var match = link == null ? Match.Empty : LinkPattern.Match(link);
            ResourceLinkType type;
            if (!match.Success || !Enum.TryParse(match.Groups["type"].Value, true, out type))
            {
                return new ResourceLink(false, default(ResourceLinkType), null);
            }

            return new ResourceLink(true, type, Uri.UnescapeDataString(match.Groups["id"].Value));
        }

        /// <summary>
        /// True when the text starts with a URI scheme ("server:", "http:", ...).
        /// </summary>
        public static bool HasSchema(string link)
        {
            return link != null && SchemaPattern.IsMatch(link);
        }

        public override string ToString()
        {
            return Scheme + ":///" + Type.ToString().ToLowerInvariant() + "/" + Id;
        }
    }
}
