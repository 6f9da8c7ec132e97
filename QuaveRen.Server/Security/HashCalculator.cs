using System.IO;
using System.Security.Cryptography;

namespace QuaveRen.Server.Security
{
    /// <summary>
    /// Hashes of stored data.
    /// </summary>
    public static class HashCalculator
    {
        /// <summary>
        /// The MD5 hash (16 bytes) of the rest of the stream.
        /// </summary>
        public static byte[] ComputeMD5(Stream data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }
    }
}
