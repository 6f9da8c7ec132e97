/*
 * Encrypts or decrypts a byte buffer in place with AES, whose key and IV both come from a password
 * run through Rfc2898DeriveBytes with a fixed salt. Both directions push the first pdwSize bytes
 * through a CryptoStream, copy the output back to the start of the same array, set pdwSize to the
 * output length and return 0. Errors surface as exceptions, not as return codes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaveRen.Server.Controller.Licensing.TrialActivation
{
    internal class SoftwareActivationClient
    {
        internal static uint Encrypt(byte[] lpbyte, string strKey, ref uint pdwSize, uint dwLen)
        {
            using (var aes  = CreateAes(strKey))
            using (var encryptor = aes.CreateEncryptor())
            {
                return TransformBytes(lpbyte, ref pdwSize, encryptor);
            }
        }

        internal static uint Decrypt(byte[] lpbyte, string strKey, ref uint pdwSize)
        {
            using (var aes = CreateAes(strKey))
            using (var decryptor = aes.CreateDecryptor())
            {
                return TransformBytes(lpbyte, ref pdwSize, decryptor);
            }
        }

        private static uint TransformBytes(byte[] lpbyte, ref uint pdwSize, ICryptoTransform createDecryptor)
        {
            using (var descryptor = createDecryptor)
            {
                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, descryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the CryptoStream writes the final padded block, which must
                        // happen before ms is read.
                        cs.Write(lpbyte, 0, (int)pdwSize);
                    }
                    var res = ms.ToArray();
                    pdwSize = (uint)res.Length;
                    // lpbyte must be at least as long as the output, which after encryption is
                    // rounded up to a 16-byte multiple.
                    Array.Copy(res, lpbyte, res.Length);
                    return 0;
                }
            }
        }

        private static AesCryptoServiceProvider CreateAes(string strKey)
        {
            // The first 16 derived bytes become the key and the next 16 the IV, so a given
            // password always yields the same pair; the provider's defaults give AES-128 in CBC
            // mode with PKCS7 padding.
            var key = new Rfc2898DeriveBytes(strKey,
                Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
            var aes = new AesCryptoServiceProvider
            {
                Key = key.GetBytes(16),
                IV = key.GetBytes(16)
            };
            return aes;
        }
    }
}
