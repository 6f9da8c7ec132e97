using System;
using System.Security.Cryptography;
using System.Text;

namespace QuaveRen.Server.Security
{
    /// <summary>
    /// Encrypts secrets kept in stored documents and tokens (connection strings, share passwords,
    /// tickets) with the data protection of the account the server runs under.
    /// </summary>
    public static class StringEncryption
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuaveRen.Server");

        /// <summary>
        /// Null and empty text stay as they are.
        /// </summary>
        public static string Encrypt(this string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return plainText;
            }

            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(cipher);
        }

        /// <summary>
        /// Null and empty text stay as they are; text that was not made by <see cref="Encrypt"/>
        /// throws.
        /// </summary>
        public static string Decrypt(this string cipher)
        {
            if (string.IsNullOrEmpty(cipher))
            {
                return cipher;
            }

            var plain = ProtectedData.Unprotect(Convert.FromBase64String(cipher), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
    }
}
