using System.Collections.Generic;

namespace QuaveRen.Server.RestApi
{
	public class ImageType
	{
		/// <summary>
		/// Maximum size of the larger thumbnails dimension
		/// </summary>
		public const int ThumbnailMaxSize = 64;

		public string Extension { get; private set; }
		public string MimeType { get; private set; }

		/// <summary>
		/// The constructor is private, so List holds the only instances. Extensions include the
		/// leading dot, as in ".png".
		/// </summary>
		private ImageType(string mimeType, string extension)
		{
			MimeType = mimeType;
			Extension = extension;
		}

		/// <summary>
		/// List of available image formats
		/// </summary>
		public static ImageType[] List = new[] {new ImageType("image/bmp", ".bmp"),new ImageType("image/gif", ".gif"),new ImageType("image/png", ".png"),new ImageType("image/tiff", ".tiff"),new ImageType("image/jpeg", ".jpeg")};
		
	}
}
