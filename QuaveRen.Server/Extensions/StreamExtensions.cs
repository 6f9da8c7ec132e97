using System.IO;
using System.IO.Compression;

namespace QuaveRen.Server.Extensions
{
    /// <summary>
    /// Byte and stream helpers for uploaded and stored content.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Unpacks gzip data; data that does not start with the gzip signature is returned as it is.
        /// </summary>
        public static byte[] DecompressGZip(this byte[] data)
        {
            if (data == null || data.Length < 2 || data[0] != 0x1F || data[1] != 0x8B)
            {
                return data;
            }

            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                return gzip.ToByteArray();
            }
        }

        /// <summary>
        /// Reads the stream from its current position to its end.
        /// </summary>
        public static byte[] ToByteArray(this Stream stream)
        {
            var memory = stream as MemoryStream;
            if (memory != null && memory.Position == 0)
            {
                return memory.ToArray();
            }

            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
