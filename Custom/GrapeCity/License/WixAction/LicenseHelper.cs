/*
 * Stores a license record at install time and reads it back later. SaveProductLicenseKey builds an
 * encoded, encrypted blob from the product key, authentication number, license key and today's
 * date. It writes an HMAC of that blob to a file under the common application data folder, and
 * only then stores the blob as the default value of a ClassesRoot registry key.
 * GetProductLicenseKey reverses this by decoding and checksum-checking the registry blob, then
 * reporting Damaged unless the file's HMAC matches. A separately encoded install date is read from
 * the product's Uninstall registry key.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;
using QuaveRen.Server.Controller.Licensing.TrialActivation;

namespace GrapeCity.License.WixAction
{
    internal static class LicenseHelper
    {
        public static bool SaveProductLicenseKey(IProductLicenseKey productLicenseKey)
        {
            try
            {
                string licensePath = "Licenses\\" + ProductInfo.Guid;
                using (RegistryKey licenseKey = Registry.ClassesRoot.CreateSubKey(licensePath))
                {
                    List<byte> authLicenseDataBytes = LicenseHelper.GenerateProductLicenseBytes(
                        productLicenseKey.ProductKey,
                        productLicenseKey.AuthenticationNumber,
                        productLicenseKey.LicenseKey);
                    // The file is written before the registry value, so if the file write fails
                    // the registry is left untouched and false is returned.
                    if (SaveLicense(ProductInfo.Guid, authLicenseDataBytes.ToArray()))
                    {
                        licenseKey.SetValue(string.Empty, authLicenseDataBytes.ToArray());
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// The output is a 20-byte HMAC-SHA1 followed by the ciphertext. The plaintext is 4 key
        /// bytes, the masked data bytes and a checksum byte. With the expected 24, 24 and 28
        /// character keys plus an 8-digit date, the data is 84 bytes, so 4 + 84 + 1 = 89 bytes are
        /// encrypted.
        /// </summary>
        internal static List<byte> GenerateProductLicenseBytes(string productKey, string authenticationNumber, string licenseKey)
        {
            StringBuilder buffer = new StringBuilder();
            buffer.Append(productKey);
            buffer.Append(authenticationNumber);
            buffer.Append(licenseKey);
            // The invariant-culture yyyyMMdd date becomes the authentication date when
            // ConvertStringToDateTime reads it back.
            buffer.Append(DateTime.Today.ToString("yyyyMMdd", DateTimeFormatInfo.InvariantInfo));

            byte[] licenseDataBytes = Encoding.ASCII.GetBytes(buffer.ToString());
            // The low 32 bits of the tick count form a 4-byte XOR key that is stored in clear at
            // the front, so the reader can recover it from the plaintext.
            byte[] keyBytes = BitConverter.GetBytes((uint)(DateTime.Now.Ticks & uint.MaxValue));

            List<byte> newLicenseDataBytes = new List<byte>();
            newLicenseDataBytes.AddRange(keyBytes);
            byte checkSum = 0;
            for (int i = 0; i < licenseDataBytes.Length; i++)
            {
                // The checksum is taken after the PackageID mask but before the key mask.
                // GetProductLicenseBytes undoes the key, checksums, then undoes PackageID, so the
                // two orders must stay mirrored.
                licenseDataBytes[i] ^= (byte)ProductInfo.PackageID;
                checkSum ^= licenseDataBytes[i];
                byte tmpByte = keyBytes[i % keyBytes.Length];
                licenseDataBytes[i] ^= tmpByte;
                newLicenseDataBytes.Add(licenseDataBytes[i]);
            }
            newLicenseDataBytes.Add(checkSum);
            licenseDataBytes = newLicenseDataBytes.ToArray();

            // Encrypt works in place in a 1024-byte buffer. cipherLength goes in as the plaintext
            // length and is then used as the ciphertext length. Plaintext longer than 1024 bytes
            // makes Array.Copy throw, which the caller's catch turns into false.
            byte[] cipher = new byte[1024];
            uint cipherLength = (uint)licenseDataBytes.Length;
            Array.Copy(licenseDataBytes, 0, cipher, 0, licenseDataBytes.Length);
            SoftwareActivationClient.Encrypt(cipher, ProductInfo.Guid + "<SECRET_KEY>", ref cipherLength, (uint)cipher.Length);
            byte[] cipherData = new byte[cipherLength];
            Array.Copy(cipher, 0, cipherData, 0, cipherLength);
            // The HMAC is keyed with the ASCII product GUID. GetProductLicenseBytes removes these
            // leading 20 bytes by position.
            HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(ProductInfo.Guid));
            byte[] hmacBytes = hmac.ComputeHash(cipherData);
            newLicenseDataBytes.Clear();
            newLicenseDataBytes.AddRange(hmacBytes);
            newLicenseDataBytes.AddRange(cipherData);

            return newLicenseDataBytes;
        }

        /// <summary>
        /// The directory name is the 40-character hex of the GUID's HMAC keyed with itself. The
        /// file holds a 20-byte HMAC of the whole blob, hash included. File.Create overwrites any
        /// earlier file.
        /// </summary>
        private static bool SaveLicense(string productGuid, byte[] licenseData)
        {
            try
            {
                // calculate hash
                byte[] productGuidBytes = Encoding.ASCII.GetBytes(productGuid);
                HMACSHA1 hmac = new HMACSHA1(productGuidBytes);
                byte[] idBytes = hmac.ComputeHash(productGuidBytes);

                // create directory
                string idDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IsolatedIdentities");
                idDirPath = Path.Combine(idDirPath, GetHexString(idBytes));
                if (!Directory.Exists(idDirPath))
                {
                    Directory.CreateDirectory(idDirPath);
                }

                // write license info into files
                string licPath = Path.Combine(idDirPath, "identity.dat");
                using (FileStream fs = File.Create(licPath))
                {
                    byte[] hashBytes = hmac.ComputeHash(licenseData);
                    fs.Write(hashBytes, 0, hashBytes.Length);
                    fs.Flush();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 20-byte hash gives 40 characters and an empty
        /// array gives an empty string.
        /// </summary>
        internal static string GetHexString(byte[] bytes)
        {
            StringBuilder hexStr = new StringBuilder();
            foreach (byte b in bytes)
            {
                hexStr.Append(b.ToString("x2"));
            }
            return hexStr.ToString();
        }

        /// <summary>
        /// Reports NotExist when the key or value is absent or anything throws. A decoded Success
        /// becomes Damaged when the file HMAC does not match, and licenseKey then stays set even
        /// though the status is Damaged.
        /// </summary>
        internal static RegistryStatus GetProductLicenseKey(out IProductLicenseKey licenseKey)
        {
            string licensePath = "Licenses\\" + ProductInfo.Guid;
            try
            {
                using (RegistryKey licenseKeyR = Registry.ClassesRoot.OpenSubKey(licensePath))
                {
                    byte[] authLicenseDataBytes = null;
                    if (licenseKeyR != null)
                    {
                        // The as cast yields null for a value that is not binary, which is handled
                        // like a missing value.
                        authLicenseDataBytes = licenseKeyR.GetValue(string.Empty) as byte[];
                    }
                    if (authLicenseDataBytes != null)
                    {
                        RegistryStatus status = LicenseHelper.GetProductLicenseBytes(authLicenseDataBytes, out licenseKey);
                        if (status == RegistryStatus.Success
                            && !IsLicenseValid(ProductInfo.Guid, authLicenseDataBytes))
                        {
                            return RegistryStatus.Damaged;
                        }
                        return status;
                    }
                }
            }
            catch 
            {
            }

            licenseKey = null;
            return RegistryStatus.NotExist;
        }

        /// <summary>
        /// Inverts GenerateProductLicenseBytes after the 20-byte HMAC prefix. A zero Decrypt result
        /// is taken as success, with amountCount updated to the plaintext length. For an 89-byte
        /// plaintext, bytes 4 to 87 give the 84 characters and byte 88 is the checksum.
        /// </summary>
        private static RegistryStatus GetProductLicenseBytes(byte[] authLicenseDataBytes, out IProductLicenseKey licenseKey)
        {
            licenseKey = null;
            if (authLicenseDataBytes != null)
            {
                // Blobs of 20 bytes or fewer hold no ciphertext after the hash.
                if (authLicenseDataBytes.Length <= 20)
                {
                    return RegistryStatus.Damaged;
                }

                byte[] hash = new byte[20];
                Array.Copy(authLicenseDataBytes, 0, hash, 0, 20);
                uint amountCount = (uint)(authLicenseDataBytes.Length - 20);
                byte[] encryptLicenseDataBytes = new byte[1024];
                Array.Copy(authLicenseDataBytes, 20, encryptLicenseDataBytes, 0, amountCount);
                uint length = SoftwareActivationClient.Decrypt(encryptLicenseDataBytes, ProductInfo.Guid + "<SECRET_KEY>", ref amountCount);
                if (length == 0)
                {
                    byte[] keyBytes = new byte[4];
                    Array.Copy(encryptLicenseDataBytes, 0, keyBytes, 0, 4);
                    List<byte> licenseDataBytes = new List<byte>();
                    byte checkSum = 0;
                    // Counting from 4 keeps i % 4 equal to the key index used during encoding,
                    // where data started at 0.
                    for (int i = 4; i < amountCount - 1; i++)
                    {
                        byte tmpByte = keyBytes[i % keyBytes.Length];
                        byte realByte = encryptLicenseDataBytes[i];
                        realByte ^= tmpByte;
                        checkSum ^= realByte;
                        realByte ^= (byte)ProductInfo.PackageID;
                        licenseDataBytes.Add(realByte);
                    }
                    byte endByte = encryptLicenseDataBytes[amountCount - 1];
                    if (checkSum != endByte)
                    {
                        return RegistryStatus.Damaged;
                    }
                    string licenseStr = Encoding.ASCII.GetString(licenseDataBytes.ToArray());
                    // Splits into 24, 24 and 28 characters plus an 8-character date. Any other
                    // length reaches the final Damaged, and a non-numeric date throws into the
                    // caller's catch, which yields NotExist.
                    if (licenseStr.Length == 84)
                    {
                        licenseKey = ProductLicenseKeyFactory.Create(licenseStr.Substring(0, 24), licenseStr.Substring(24, 24), licenseStr.Substring(48, 28), ConvertStringToDateTime(licenseStr.Substring(76, 8)));
                        return RegistryStatus.Success;
                    }
                }
                else
                {
                    return RegistryStatus.Damaged;
                }
            }
            else
            {
                return RegistryStatus.NotExist;
            }
            return RegistryStatus.Damaged;
        }

        /// <summary>
        /// Only the first 20 file bytes are compared, and extra bytes are ignored. A missing or
        /// empty file gives false. A file shorter than 20 bytes throws on indexing, and that is
        /// caught as false.
        /// </summary>
        private static bool IsLicenseValid(string productGuid, byte[] licenseData)
        {
            try
            {
                // calculate hash
                byte[] productGuidBytes = Encoding.ASCII.GetBytes(productGuid);
                HMACSHA1 hmac = new HMACSHA1(productGuidBytes);
                byte[] idBytes = hmac.ComputeHash(productGuidBytes);

                // check license file
                string licPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IsolatedIdentities");
                licPath = Path.Combine(licPath, GetHexString(idBytes));
                licPath = Path.Combine(licPath, "identity.dat");
                if (File.Exists(licPath))
                {
                    using (FileStream fs = File.OpenRead(licPath))
                    {
                        if (fs.Length > 0)
                        {
                            byte[] hashBytesInFile = new byte[fs.Length];
                            fs.Read(hashBytesInFile, 0, hashBytesInFile.Length);

                            byte[] hashBytes = hmac.ComputeHash(licenseData);
                            for (int i = 0; i < hashBytes.Length; i++)
                            {
                                if (hashBytes[i] != hashBytesInFile[i])
                                {
                                    return false;
                                }
                            }
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Looks under HKLM at the Uninstall subkey named by the braced GUID. A missing key gives
        /// NotExist. A missing value makes Array.Copy throw on null, which is caught here as
        /// Damaged.
        /// </summary>
        internal static RegistryStatus GetProductInstallDate(out DateTime installDate)
        {
            string levic10Path = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{" + ProductInfo.Guid + "}";
            installDate = new DateTime();
            try
            {
                using (RegistryKey localMachine = Registry.LocalMachine.OpenSubKey(levic10Path))
                {
                    if (localMachine == null)
                    {
                        return RegistryStatus.NotExist;
                    }

                    byte[] installDateBytes = localMachine.GetValue(string.Empty) as byte[];
                    return GetProductInstallDate(installDateBytes, out installDate);
                }
            }
            catch
            {
                return RegistryStatus.Damaged;
            }
        }

        /// <summary>
        /// The decrypted layout is 1 checksum byte, a 20-byte HMAC, then 8 bitwise-inverted ASCII
        /// date bytes, 29 in total. A shorter plaintext throws during Array.Copy, which the public
        /// overload reports as Damaged.
        /// </summary>
        private static RegistryStatus GetProductInstallDate(byte[] installDateBytes, out DateTime installDate)
        {
            installDate = new DateTime();
            byte[] cipher = new byte[1024];
            Array.Copy(installDateBytes, 0, cipher, 0, installDateBytes.Length);
            uint cipherLength = (uint)installDateBytes.Length;
            if (SoftwareActivationClient.Decrypt(cipher, ProductInfo.Guid + "<SECRET_KEY>", ref cipherLength) == 0)
            {
                byte[] bytes = new byte[cipherLength];
                Array.Copy(cipher, 0, bytes, 0, bytes.Length);
                byte checkSum = bytes[0];
                byte[] hashBytes = new byte[20];
                Array.Copy(bytes, 1, hashBytes, 0, 20);
                byte[] cipherData = new byte[8];
                Array.Copy(bytes, 21, cipherData, 0, 8);
                HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(ProductInfo.Guid));
                // The HMAC covers the still-inverted bytes, so it is checked before they are
                // flipped back.
                byte[] encryptHashBytes = hmac.ComputeHash(cipherData);
                for (int i = 0; i < encryptHashBytes.Length; i++)
                {
                    if (encryptHashBytes[i] != hashBytes[i])
                    {
                        return RegistryStatus.Damaged;
                    }
                }
                byte realChecksum = 0;
                for (int i = 0; i < cipherData.Length; i++)
                {
                    cipherData[i] = (byte)~cipherData[i];
                    realChecksum ^= cipherData[i];
                }
                if (checkSum != realChecksum)
                {
                    return RegistryStatus.Damaged;
                }
                // ASCII decoding gives one character per byte, so the length check holds whenever
                // this is reached. Non-digit characters throw inside ConvertStringToDateTime.
                string installDateStr = Encoding.ASCII.GetString(cipherData);
                if (installDateStr.Length == 8)
                {
                    installDate = ConvertStringToDateTime(installDateStr);
                    return RegistryStatus.Success;
                }
            }
            return RegistryStatus.Damaged;
        }

        /// <summary>
        /// Reads fixed yyyyMMdd positions. Non-digits throw FormatException, and an out-of-range
        /// month or day throws from the DateTime constructor.
        /// </summary>
        private static DateTime ConvertStringToDateTime(string dateString)
        {
            int year = Convert.ToInt32(dateString.Substring(0, 4));
            int month = Convert.ToInt32(dateString.Substring(4, 2));
            int day = Convert.ToInt32(dateString.Substring(6, 2));
            return new DateTime(year, month, day);
        }

        /// <summary>
        /// Joins the characters at positions 6, 7, 10 and 11 into a number. If they are '0', '4',
        /// '5' and '2', the result is 452. Null or keys shorter than 24 characters give null, and
        /// non-digit characters throw FormatException.
        /// </summary>
        internal static int? ExtractProductId(string productKey)
        {
            if (!String.IsNullOrEmpty(productKey)
                && productKey.Length >= 24)
            {
                return Convert.ToInt32(
                    new string(
                    new char[] { productKey[6], productKey[7], productKey[10], productKey[11] }
                    )
                 );
            }
            return null;
        }
    }

    /// <summary>
    /// Mutable static settings shared by LicenseHelper. Guid keys the registry paths, the HMACs and
    /// the encryption password, and PackageID, cast to a byte, masks every plaintext byte. The
    /// default key strings are 24, 24 and 28 characters long, matching the 84-character layout
    /// GetProductLicenseBytes expects.
    /// </summary>
    internal class ProductInfo
    {
        public static string DEFAULTTRIALKEY = "219626007445280028712227";
        public static string DEFAULTAUTHNUMBER = "294077114414985420261432";
        public static string DEFAULTLICENSEKEY = "6009317543548123413655065888";
        public static ushort VendorID = 7;
        public static ushort PackageID = 45;
        public static string Guid = "898E2972-3480-44EB-88A5-138FE7D516F4";
        public static string Name = "QuaveRen 9 Server";
    }
}
