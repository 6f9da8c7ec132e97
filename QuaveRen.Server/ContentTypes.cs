/// <summary>
/// MIME content-type strings, to be used as Content-Type values for served content.
/// </summary>
internal static class ContentTypes
{
	public const string Text = "text/plain";
	public const string Script = "application/javascript";
	public const string Stylesheet = "text/css";
	public const string Png = "image/png";
	public const string Gif = "image/gif";
	public const string Bmp = "image/bmp";
	public const string Tiff = "image/tiff";
	public const string Jpeg = "image/jpeg";
	public const string Svg = "image/svg+xml";
	public const string Ttf = "application/x-font-ttf";
	public const string Woff = "application/x-font-woff";
	public const string Eot = "application/vnd.ms-fontobject";
	public const string Stream = "application/octet-stream";
}
