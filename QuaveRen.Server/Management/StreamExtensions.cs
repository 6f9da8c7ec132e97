using System.IO;
using System.IO.Compression;

namespace QuaveRen.Server.Management
{
	internal static class StreamExtensions
	{
		/// <summary>
		/// The content as stored: gzip data (the store may keep content compressed) is
		/// decompressed, anything else is read as it is.
		/// </summary>
		public static Stream UnGzipIfGzipped(this Stream stream)
		{
			var buffer = new MemoryStream();
			stream.CopyTo(buffer);
			buffer.Position = 0;
			var bytes = buffer.GetBuffer();
			if (buffer.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
			{
				var result = new MemoryStream();
				using (var gzip = new GZipStream(buffer, CompressionMode.Decompress))
					gzip.CopyTo(result);
				result.Position = 0;
				return result;
			}
			return buffer;
		}
	}
}
