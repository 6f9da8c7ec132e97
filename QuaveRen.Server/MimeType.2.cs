/*
 * Collects MIME type strings as constants on a non-static class. Every entry has the type/subtype
 * form except Unknown, which is the bare word "unknown".
 */
namespace QuaveRen.Server
{
    public class MimeType
    {
        public const string Unknown = "unknown";
        public const string Xml = "application/xml";
        public const string Json = "application/json";
        public const string Bmp = "image/bmp";
        public const string Gif = "image/gif";
        public const string Png = "image/png";
        public const string Tiff = "image/tiff";
        public const string Jpeg = "image/jpeg";
        public const string Ico = "image/x-icon";
    }
}
