/*
 * Encrypts or decrypts a buffer in place with AES under a password: both entry points build the
 * same cipher, and TransformBytes rewrites buffer and length.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace QuaveRen.Server.Controller.Licensing.TrialActivation
{
	internal class SoftwareActivationClient
	{
		internal static uint Encrypt(byte[] lpbyte, string strKey, ref uint pdwSize, uint dwLen)
		{
			using (var aes = CreateAes(strKey))
				using (var encryptor = aes.CreateEncryptor())
					return TransformBytes(lpbyte, ref pdwSize, encryptor);
		}

		internal static uint Decrypt(byte[] lpbyte, string strKey, ref uint pdwSize)
		{
			using (var aes = CreateAes(strKey))
				using (var decryptor = aes.CreateDecryptor())
					return TransformBytes(lpbyte, ref pdwSize, decryptor);
		}

		private static uint TransformBytes(byte[] lpbyte, ref uint pdwSize, System.Security.Cryptography.ICryptoTransform createDecryptor)
		{
			using (var crypto = createDecryptor)
			{
				var ms = new MemoryStream();
				// Disposing the stream flushes the final padded block: encrypting 20 bytes yields
				// 32, and decrypting those 32 returns 20.
				using (var cs = new CryptoStream(ms, crypto, CryptoStreamMode.Write))
					cs.Write(lpbyte, 0, (int) pdwSize);
				{
					// The output is copied back over lpbyte, which must be long enough or
					// Array.Copy throws, and pdwSize becomes its length.
					var encrypted = ms.ToArray();
					pdwSize = (uint) encrypted.Length;
					Array.Copy(encrypted, lpbyte, encrypted.Length);
				}
				return 0;
			}
		}

		private static AesCryptoServiceProvider CreateAes(string strKey)
		{
			var salt = "PLACEHOLDER13".ToCharArray();
			Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(strKey, new byte[]
			{
				(byte) salt[0],
				(byte) salt[1],
				(byte) salt[2],
				(byte) salt[3],
				(byte) salt[4],
				(byte) salt[5],
				(byte) salt[6],
				(byte) salt[7],
				(byte) salt[8],
				(byte) salt[9],
				(byte) salt[10],
				(byte) salt[11],
				(byte) salt[12],
			});
			// Key and IV are consecutive 16-byte runs of one derivation, so this order fixes both,
			// and swapping them breaks existing ciphertext.
			var aes = new AesCryptoServiceProvider {Key = key.GetBytes(16), IV = key.GetBytes(16)};
			return aes;
		}
	}
}
