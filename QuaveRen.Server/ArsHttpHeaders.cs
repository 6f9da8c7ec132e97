/*
 * Holds the names of the custom X-ARS- HTTP headers that carry audit client and server IPs, the
 * original URI, application path, version and document id.
 */
namespace QuaveRen.Server
{
    public static class ArsHttpHeaders
    {
        public const string ClientIp = "X-ARS-Audit-ClientIp";

        public const string ServerIp = "X-ARS-Audit-ServerIp";

        public const string Uri = "X-ARS-Original-URI";

        public const string Path = "X-ARS-AppPath";

        public const string Version = "X-ARS-Version";

        public const string DocumentId = "X-ARS-DocumentId";
    }
}
