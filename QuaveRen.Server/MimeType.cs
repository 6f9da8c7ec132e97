namespace QuaveRen.Server
{
	/// <summary>
	/// Mime types commonly used in display device protocols. The official list of all MIME types is maintained by the IANA.
	/// </summary>
	/// <seealso cref="http://www.iana.org/assignments/media-types/" />
	/// <seealso cref="http://www.iana.org/assignments/media-types/media-types.xml" />
	public class MimeType
	{
		/// <summary>
		/// Marks unknown content types in ContentDisposition catching
		/// </summary>
		public const string Unknown = "unknown";

		/// <summary>XML (Extensible Markup Language).</summary>
		public const string Xml = "application/xml";

		/// <summary>JSON object.</summary>
		public const string Json = "application/json";

		/// <summary>BMP image.</summary>
		public const string Bmp = "image/bmp";

		/// <summary>GIF image.</summary>
		public const string Gif = "image/gif";

		/// <summary>PNG image.</summary>
		public const string Png = "image/png";

		/// <summary>TIFF images.</summary>
		public const string Tiff = "image/tiff";

		/// <summary>JPEG image.</summary>
		public const string Jpeg = "image/jpeg";

		/// <summary>ICO image.</summary>
		public const string Ico = "image/x-icon";
	}
}
