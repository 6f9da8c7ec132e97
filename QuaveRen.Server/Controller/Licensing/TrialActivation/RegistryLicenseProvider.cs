/*
 * Reads a product's trial license state from encrypted registry values and identity files and
 * turns it into a PowerToolsLicense plus an integer status code. GetLicenseFromRegistry first
 * decrypts and checks the install date stored under the Uninstall key. It then decrypts the
 * license blob under the ClassesRoot Licenses key and matches its HMAC against an identity file in
 * CommonApplicationData. For a valid trial key it counts the days left. CheckDaysLeft keeps that
 * count in both a CurrentUser registry value and a LocalApplicationData file and fails when they
 * disagree or the count goes up. Every blob passes through SoftwareActivationClient with a
 * password built from the product GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using Microsoft.Win32;
using QuaveRen.Server.Diagnostics;

namespace QuaveRen.Server.Controller.Licensing.TrialActivation
{
    internal class RegistryLicenseProvider
    {
        /// <summary>
        /// Trial length in days, counted from the license's authentication date; CheckDaysLeft uses
        /// it both in the days-left formula and for the first-use window.
        /// </summary>
        private const int MaxDaysTrial = 30;

        /// <summary>
        /// Returns 0 when a license object was built, 1 when no install date is stored, 2 when the
        /// install date is damaged, 3 when the license blob is damaged, 4 when the install date is
        /// later than the authentication date and 5 when the days-left records fail their checks;
        /// license stays null for every non-zero code.
        /// </summary>
        internal static int GetLicenseFromRegistry(IRegistryStorage registry, IFileStorage fileStorage, ProductInfo product, out PowerToolsLicense license)
        {
            // Under code access security this throws SecurityException unless every caller on the
            // stack holds unrestricted permissions, so nothing is read for a partially trusted
            // caller.
            new PermissionSet(PermissionState.Unrestricted).Demand();
            license = null;

            DateTime productInstallDate;
            var getProductInstallDateStatus = LicenseService.GetProductInstallDate(registry, product.Guid, out productInstallDate);
            switch (getProductInstallDateStatus)
            {
                case LicenseService.RegistryStatus.NotExist:
                    {
                        return 1;
                    }
                case LicenseService.RegistryStatus.Success:
                    {
                        LicenseService.ProductLicenseKey productLicenseKey;
                        // The same status variable now holds the license-key result; NotExist here
                        // still produces a license object, with Exist false, an empty key and zero
                        // days.
                        getProductInstallDateStatus = LicenseService.GetProductLicenseKey(registry, fileStorage, product, out productLicenseKey);
                        if (getProductInstallDateStatus == LicenseService.RegistryStatus.Damaged)
                        {
                            return 3;
                        }

                        var daysLeft = 0;
                        var expired = false;
                        var valid = false;
                        var exist = getProductInstallDateStatus != LicenseService.RegistryStatus.NotExist;
                        var keyType = KeyType.Trial; // Trial by default
                        if (getProductInstallDateStatus == LicenseService.RegistryStatus.Success)
                        {
                            // A license authenticated before the product was installed is refused,
                            // e.g. an install on day 10 with authentication on day 9 returns 4.
                            if (productInstallDate > productLicenseKey.AuthenticationDate)
                                return 4;
                            var licenseKeyInfo = LicenseService.GetLicenseKeyInfo(product, productLicenseKey);
                            valid = licenseKeyInfo.Valid;
                            keyType = licenseKeyInfo.FunctionType;
                            // Only a valid trial key consumes days; an invalid key leaves daysLeft
                            // at 0 and expired false.
                            if (licenseKeyInfo.Valid && licenseKeyInfo.FunctionType == KeyType.Trial)
                            {
                                if (!LicenseService.CheckDaysLeft(registry, fileStorage, product.Guid, productLicenseKey.ProductKey, productLicenseKey.AuthenticationDate, out daysLeft))
                                    return 5;
                                // A count of 0 already counts as expired; CheckDaysLeft reports -1
                                // for dates outside the trial window.
                                expired = daysLeft <= 0;
                            }
                        }

                        // FullFunction is derived as keyType other than Trial, and DateTime.Today
                        // fills CompiledDate, so a license built here never reports IsEmpty.
                        license = new PowerToolsLicense(LicenseUsageMode.Designtime, productLicenseKey == null ? string.Empty : productLicenseKey.ProductKey, exist, valid, keyType != KeyType.Trial, expired, daysLeft, DateTime.Today);

                        return 0;
                    }
                default:
                    {
                        return 2;
                    }
            }
        }

        /// <summary>
        /// Immutable product identity: VendorID and PackageID go to the Gsac license check,
        /// PackageID also unmasks license bytes, and Guid names the registry keys, identity paths
        /// and encryption password.
        /// </summary>
        internal sealed class ProductInfo
        {
            public ProductInfo(ushort vendorID, ushort packageID, string guid)
            {
                _vendorID = vendorID;
                _packageID = packageID;
                _guid = guid;
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ushort VendorID
            {
                get { return _vendorID; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ushort PackageID
            {
                get { return _packageID; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string Guid
            {
                get { return _guid; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private ushort _vendorID;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private ushort _packageID;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string _guid;
        }

        /// <summary>
        /// Snapshot of license state built by GetLicenseFromRegistry; instances order by how much
        /// they grant, so the greater of two is the more useful license.
        /// </summary>
        [Serializable]
        internal sealed class PowerToolsLicense : License, IComparable<PowerToolsLicense>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private LicenseUsageMode _usageMode;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private string _licenseKey;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private bool _exist;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private bool _valid;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private bool _fullFunction;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private bool _expired;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private int _daysLeft;

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            private DateTime _compiledDate;

            /// <summary>
            /// Leaves every other field at its default, which makes IsEmpty true.
            /// </summary>
            internal PowerToolsLicense(LicenseUsageMode usageMode)
            {
                _usageMode = usageMode;
            }

            internal PowerToolsLicense(LicenseUsageMode usageMode, string licenseKey, bool exist, bool valid, bool fullFunction, bool expired, int daysLeft, DateTime compiledDate)
            {
                _usageMode = usageMode;
                _licenseKey = licenseKey;
                _exist = exist;
                _valid = valid;
                _fullFunction = fullFunction;
                _expired = expired;
                _daysLeft = daysLeft;
                _compiledDate = compiledDate;
            }

            /// <summary>
            /// No resources are held, so there is nothing to release.
            /// </summary>
            public override void Dispose()
            {
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public LicenseUsageMode UsageMode
            {
                get { return _usageMode; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public override string LicenseKey
            {
                get { return _licenseKey; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool Exist
            {
                get { return _exist; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool Valid
            {
                get { return _valid; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool FullFunction
            {
                get { return _fullFunction; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool Expired
            {
                get { return _expired; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int DaysLeft
            {
                get { return _daysLeft; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public DateTime CompiledDate
            {
                get { return _compiledDate; }
            }

            /// <summary>
            /// True only when every field except the usage mode is at its default, as after the
            /// one-argument constructor.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsEmpty
            {
                get { return String.IsNullOrEmpty(_licenseKey) && !_exist && !_valid && !_fullFunction && !_expired && _daysLeft == 0 && _compiledDate == DateTime.MinValue; }
            }

            /// <summary>
            /// Ranks existing above missing, then valid above invalid, then full above trial, then
            /// more days left above fewer. Two missing licenses, or two existing invalid ones,
            /// compare equal whatever their other fields; e.g. two valid trials with 12 and 5 days
            /// left give 1 from the first.
            /// </summary>
            public int CompareTo(PowerToolsLicense other)
            {
                if (other == null)
                    return 1;

                if (_exist != other._exist)
                    return _exist ? 1 : -1;
                if (!_exist) // _exist == other._exist == false
                    return 0;

                if (_valid != other._valid)
                    return _valid ? 1 : -1;
                if (!_valid) // _valid == other._valid == false
                    return 0;

                if (_fullFunction != other._fullFunction)
                    return _fullFunction ? 1 : -1;
                if (_fullFunction) // _fullFunction == other._fullFunction == true
                    return 0;

                // _fullFunction == other._fullFunction == false
                if (_daysLeft != other._daysLeft)
                    return _daysLeft > other._daysLeft ? 1 : -1;

                return 0;

            }
        }

        internal static class LicenseService
        {
            #region Classes

            /// <summary>
            /// The constructor sets only Valid and FunctionType and the setters are private, so
            /// Expired is always false on these instances.
            /// </summary>
            internal class DefaultLicenseInfo : ILicenseKeyInfo
            {
                public DefaultLicenseInfo(bool valid, KeyType functionType)
                {
                    Valid = valid;
                    FunctionType = functionType;
                }

                public bool Valid { get; private set; }
                public KeyType FunctionType { get; private set; }
                public bool Expired { get; private set; }
            }

            /// <summary>
            /// Holds the four fields cut from the 84-character decrypted license string: product
            /// key, authentication number, license key and authentication date.
            /// </summary>
            internal class ProductLicenseKey
            {
                #region Constructors
                public ProductLicenseKey(string productKey, string authNumber, string licenseKey, DateTime authDate)
                {
                     ProductKey = productKey;
                     AuthenticationDate = authDate;
                     LicenseKey = licenseKey;
                     AuthenticationNumber = authNumber;
                }
                #endregion

                #region Public Members
                public string ProductKey { get; set; }
                public string AuthenticationNumber { get; set; }
                public string LicenseKey { get; set; }
                public DateTime AuthenticationDate { get; set; }
                #endregion
            }

            #endregion

            #region Interfaces
            internal interface ILicenseKeyInfo
            {
                bool Valid { get; }
                KeyType FunctionType { get; }
                bool Expired { get; }
            }
            #endregion

            #region Enums
            /// <summary>
            /// Success means data was read and passed its checks, NotExist that nothing usable was
            /// found, Damaged that data was present but failed a length, decryption, checksum or
            /// hash check.
            /// </summary>
            internal enum RegistryStatus
            {
                Success = 0,
                NotExist = 1,
                Damaged = 2,
            }

            #endregion

            #region Internal Members
            /// <summary>
            /// Validity comes straight from the Gsac check; the key type from GetProductKeyType is
            /// kept only when that check also reports the Full class and the type is not Trial,
            /// otherwise Trial is returned.
            /// </summary>
            internal static ILicenseKeyInfo GetLicenseKeyInfo(ProductInfo product, ProductLicenseKey productLicenseKey)
            {
                var functionType = GetProductKeyType(product.VendorID, product.PackageID, productLicenseKey.ProductKey);
                var licenseStatus = Gsac.LicenseApi.CheckLicense(product.VendorID, product.PackageID, productLicenseKey.ProductKey, productLicenseKey.AuthenticationNumber, productLicenseKey.LicenseKey);
                var valid = licenseStatus.IsValid;
                var licenseFull = licenseStatus.Class == QuaveRen.Server.Controller.Licensing.Gsac.LicenseClass.Full;
                if (licenseFull && functionType != KeyType.Trial)
                {
                    return new DefaultLicenseInfo(valid, functionType);
                }
                return new DefaultLicenseInfo(valid, KeyType.Trial);
            }

            internal static KeyType GetProductKeyType(ushort vendorId, ushort packageId, string productKey)
            {
                return KeyType.Trial;
            }

            /// <summary>
            /// Reads the default value of HKCR Licenses\&lt;guid&gt;; a missing or non-byte value,
            /// or any exception, yields NotExist with licenseKey null.
            /// </summary>
            internal static RegistryStatus GetProductLicenseKey(IRegistryStorage registry, IFileStorage fs, ProductInfo product, out ProductLicenseKey licenseKey)
            {
                var subkey = "Licenses\\" + product.Guid;
                try
                {
                    var authLicenseDataBytes = registry.GetValue(RegistryRoot.ClassesRoot, subkey, String.Empty) as byte[];
                    if (authLicenseDataBytes != null)
                    {
                        var result = GetProductLicenseBytes(product, authLicenseDataBytes, out licenseKey);
                        // A blob that decodes correctly is still Damaged unless the identity file
                        // holds its HMAC, which ties the registry value to that file.
                        if (result == RegistryStatus.Success && !IsLicenseValid(fs, product.Guid, authLicenseDataBytes))
                            return RegistryStatus.Damaged;
                        return result;
                    }
                }
                catch
                {
                }
                licenseKey = null;
                return RegistryStatus.NotExist;
            }

            /// <summary>
            /// The HMAC-SHA1 key is the ASCII product GUID; the identity folder is named by the hex
            /// HMAC of the GUID with itself, and its identity.dat must begin with the HMAC of the
            /// whole registry blob. A missing file or any exception returns false.
            /// </summary>
            private static bool IsLicenseValid(IFileStorage fs, string productGuid, byte[] licenseData)
            {
                //Check the digest to prevent file and registry key duplication.
                try
                {
                    var keyBytes = Encoding.ASCII.GetBytes(productGuid);
                    var hmac = new HMACSHA1(keyBytes);
                    var keyHash = hmac.ComputeHash(keyBytes);
                    var identityFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IsolatedIdentities");
                    identityFilesPath = Path.Combine(identityFilesPath, GetHexString(keyHash));
                    identityFilesPath = Path.Combine(identityFilesPath, "identity.dat");
                    if (fs.FileExists(identityFilesPath))
                    {
                        var identityHash = fs.ReadFileData(identityFilesPath);
                        var licenseHash = hmac.ComputeHash(licenseData);
                        // Only the 20 hash bytes are compared; a file shorter than that throws
                        // IndexOutOfRangeException, which the catch turns into false.
                        for (var i = 0; i < licenseHash.Length; i++)
                        {
                            if (licenseHash[i] != identityHash[i])
                                return false;
                        }
                        return true;
                    }
                }
                catch
                {
                }
                return false;
            }

            /// <summary>
            /// Two lowercase hex digits per byte, so a 20-byte HMAC gives a 40-character folder
            /// name.
            /// </summary>
            static string GetHexString(byte[] bytes)
            {
                var sb = new StringBuilder();
                foreach (var b in bytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }

            /// <summary>
            /// The blob is a 20-byte field, not read further here, followed by ciphertext. After
            /// decryption, bytes 0 to 3 are a repeating mask, the middle bytes are masked license
            /// characters and the last byte is an XOR checksum, so an 84-character license needs 89
            /// decrypted bytes.
            /// </summary>
            static RegistryStatus GetProductLicenseBytes(ProductInfo product, byte[] authLicenseDataBytes, out ProductLicenseKey licenseKey)
            {
                licenseKey = null;
                if (authLicenseDataBytes != null)
                {
                    // At most 20 bytes means there is no ciphertext after the leading field.
                    if (authLicenseDataBytes.Length <= 20)
                        return RegistryStatus.Damaged;
                    var authLicenseHash = new byte[20]; // HMACSHA1 result
                    Array.Copy(authLicenseDataBytes, 0, authLicenseHash, 0, 20);
                    var authLicenseDataLen = (uint)(authLicenseDataBytes.Length - 20);
                    // The ciphertext copy fits this buffer only when the blob is at most 1044
                    // bytes; a longer one throws, and GetProductLicenseKey then reports NotExist.
                    var authLicenseData = new byte[1024];
                    Array.Copy(authLicenseDataBytes, 20, authLicenseData, 0, authLicenseDataLen);
                    // Decrypt returns 0 on completion; a padding failure throws instead and ends
                    // in NotExist from the caller.
                    if (SoftwareActivationClient.Decrypt(authLicenseData, product.Guid + "-PASSWORD_SEED_PLACEHOLDER", ref authLicenseDataLen) == 0)
                    {
                        var aeshv = new byte[4]; // first 4-bytes as aes hash vector
                        Array.Copy(authLicenseData, 0, aeshv, 0, 4);
                        var clearBytes = new List<byte>();
                        byte licChecksum = 0;
                        for (var i = 4; i < authLicenseDataLen - 1; i++)
                        {
                            // i % 4 cycles the mask, so i = 4 uses aeshv[0], i = 5 uses aeshv[1],
                            // and so on.
                            var aesh = aeshv[i % aeshv.Length];
                            var b = authLicenseData[i];
                            b = (byte)(b ^ aesh);
                            // The checksum covers the bytes after the mask is removed but before
                            // the PackageID XOR.
                            licChecksum = (byte)(licChecksum ^ b);
                            // Only the low byte of PackageID has any effect, because the result is
                            // cast back to byte.
                            b = (byte)(b ^ product.PackageID);
                            clearBytes.Add(b);
                        }
                        var checksum = authLicenseData[authLicenseDataLen - 1];
                        if (licChecksum != checksum)
                            return RegistryStatus.Damaged;
                        var licenseString = Encoding.ASCII.GetString(clearBytes.ToArray());
                        // The fields are a 24-character product key, a 24-character authentication
                        // number, a 28-character license key and an 8-character yyyyMMdd date; any
                        // other length falls through to Damaged.
                        if (licenseString.Length == 84)
                        {
                            licenseKey = new ProductLicenseKey(
                                licenseString.Substring(0, 24),
                                licenseString.Substring(24, 24),
                                licenseString.Substring(48, 28),
                                ConvertStringToDateTime(licenseString.Substring(76, 8)));
                            return RegistryStatus.Success;
                        }
                    }

                    return RegistryStatus.Damaged;
                }

                return RegistryStatus.NotExist;
            }

            /// <summary>
            /// Reads the default value of HKLM Uninstall\{guid}; a missing or non-byte value is
            /// NotExist, and any exception, including a bad date, is Damaged.
            /// </summary>
            internal static RegistryStatus GetProductInstallDate(IRegistryStorage registry, string productGuid, out DateTime installDate)
            {
                var subkey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{" + productGuid + @"}";
                installDate = default(DateTime);
                try
                {
                    var installDateBytes = registry.GetValue(RegistryRoot.LocalMachine, subkey, String.Empty) as byte[];
                    if (installDateBytes == null)
                        return RegistryStatus.NotExist;

                    var result = GetProductInstallDate(productGuid, installDateBytes, out installDate);
                    return result;
                }
                catch
                {
                    return RegistryStatus.Damaged;
                }
            }

            /// <summary>
            /// Decrypted layout: byte 0 is an XOR checksum, bytes 1 to 20 are the HMAC-SHA1 of the
            /// 8 stored date bytes keyed with the ASCII GUID, and bytes 21 to 28 are the date with
            /// every bit inverted.
            /// </summary>
            static RegistryStatus GetProductInstallDate(string productGuid, byte[] installDateBytes, out DateTime installDate)
            {
                installDate = default(DateTime);
                var encryptedInstallData = new byte[1024];
                // Install data longer than 1024 bytes throws here, which the caller reports as
                // Damaged.
                Array.Copy(installDateBytes, 0, encryptedInstallData, 0, installDateBytes.Length);
                var len = (uint)installDateBytes.Length;
                if (SoftwareActivationClient.Decrypt(encryptedInstallData, productGuid + "-PASSWORD_SEED_PLACEHOLDER", ref len) == 0)
                {
                    var decryptedInstallDate = new byte[len];
                    Array.Copy(encryptedInstallData, 0, decryptedInstallDate, 0, decryptedInstallDate.Length);
                    var checksum = decryptedInstallDate[0];
                    var checkCode = new byte[20];
                    // A decrypted value shorter than 29 bytes throws on these copies and is
                    // reported as Damaged by the caller.
                    Array.Copy(decryptedInstallDate, 1, checkCode, 0, 20);
                    var dateBytes = new byte[8];
                    Array.Copy(decryptedInstallDate, 21, dateBytes, 0, 8);
                    var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(productGuid));
                    var hashBytes = hmac.ComputeHash(dateBytes);
                    for (var i = 0; i < hashBytes.Length; i++)
                    {
                        if (hashBytes[i] != checkCode[i])
                            return RegistryStatus.Damaged;
                    }
                    var checksum2 = (byte)0;
                    for (var i = 0; i < dateBytes.Length; i++)
                    {
                        // Inverting restores the ASCII digits; the HMAC above was taken over the
                        // stored bytes, and the checksum is taken over the restored ones.
                        dateBytes[i] = (byte)~dateBytes[i];
                        checksum2 = (byte)(checksum2 ^ dateBytes[i]);
                    }
                    if (checksum != checksum2)
                        return RegistryStatus.Damaged;
                    var dateString = Encoding.ASCII.GetString(dateBytes);
                    if (dateString.Length == 8)
                    {
                        installDate = ConvertStringToDateTime(dateString);
                        return RegistryStatus.Success;
                    }
                }
                return RegistryStatus.Damaged;
            }

            /// <summary>
            /// Parses fixed positions, a 4-digit year then 2-digit month and day; non-digits throw
            /// FormatException and an impossible date throws ArgumentOutOfRangeException.
            /// </summary>
            private static DateTime ConvertStringToDateTime(string dateString)
            {
                var year = Convert.ToInt32(dateString.Substring(0, 4));
                var month = Convert.ToInt32(dateString.Substring(4, 2));
                var day = Convert.ToInt32(dateString.Substring(6, 2));
                return new DateTime(year, month, day);
            }
            #endregion

            #region TrialLicence
            /// <summary>
            /// Returns false when the stored records are unreadable, disagree or show the count
            /// going up; otherwise returns true with daysLeft set, where -1 means outside the trial
            /// window. The count is 30 minus whole days since authentication, e.g. authentication
            /// 12 days ago gives 18.
            /// </summary>
            internal static bool CheckDaysLeft(IRegistryStorage registry, IFileStorage fs, string guid, string productKey, DateTime authenticationDate, out int daysLeft)
            {
                // One relative path names both the HKCU key and, under LocalApplicationData, the
                // folder that holds Data.dat.
                var relativePath = String.Join("\\", new[] { "SAIdentities", guid, productKey });
                var basePath = String.Join("\\", new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), relativePath});
                var identityDataKeyPath = String.Join("\\", new[] { basePath, "Data.dat" });
                var keyExists = registry.KeyExists(RegistryRoot.CurrentUser, relativePath);
                var fileExists = fs.FileExists(identityDataKeyPath);

                var firstUsing = !keyExists && !fileExists; // both mean "first usage"

                var today = DateTime.Today;
                daysLeft = MaxDaysTrial - (int)((today - authenticationDate).TotalDays);

                // On first use only the date window is checked: a date before authentication, or
                // 30 or more days after it, gives -1 and writes nothing.
                if (firstUsing)
                {
                    // here is valid situation for flow, because of Data not exists
                    if (today < authenticationDate || today >= (authenticationDate + new TimeSpan(MaxDaysTrial, 0, 0, 0)))
                    {
                        daysLeft = -1;
                        return true;
                    }
                }
                else
                {
                    // Far-future placeholders: if the registry value is absent, currentDate keeps
                    // today plus 20 years, so the equality check below fails unless the file
                    // records that same date.
                    var currentDate = today.AddYears(20);
                    var backupDate = today.AddYears(21);
                    var dataDaysLeft = -1;

                    var valKeyData = registry.GetValue(RegistryRoot.CurrentUser, relativePath, "Data") as byte[];
                    if(valKeyData != null)
                    {
                        if (!DecryptDaysLeft(valKeyData, guid, out dataDaysLeft, out currentDate))
                        {
                            return false;
                        }
                    }

                    var valFileData = fs.ReadFileData(identityDataKeyPath);
                    int dataDaysLeftBackup;
                    if (!DecryptDaysLeft(valFileData, guid, out dataDaysLeftBackup, out backupDate))
                    {
                        return false;
                    }
                    // Registry and file must carry the same last-used date, so changing or
                    // restoring only one of them fails here.
                    if(currentDate != backupDate)
                    {
                        return false;
                    }

                    // A stored last-used date later than today means the clock is behind the last
                    // run, which is reported as -1.
                    if (today < currentDate)
                    {
                        daysLeft = -1;
                        return true;
                    }
                    else
                    {
                        // The fresh count may not exceed the stored one, e.g. a stored 10 with a
                        // computed 12 returns false.
                        if(daysLeft > dataDaysLeft)
                        {
                            return false;
                        }
                    }
                }

                // Negative counts are never written, so an expired trial leaves the last records
                // in place; both stores get identical bytes.
                if (daysLeft >= 0)
                {
                    // update data
                    var encryptedData = EncryptDaysLeft(daysLeft, today, guid);
                    registry.SetValue(RegistryRoot.CurrentUser, relativePath, "Data", encryptedData, RegistryValueKind.Binary);
                    fs.WriteFileData(identityDataKeyPath, encryptedData);
                }

                return true;
            }

            /// <summary>
            /// The plain record is a 4-byte int followed by the 8-byte ticks of the date, 12 bytes
            /// in all; the buffer is doubled so the 16-byte padded AES output fits before it is
            /// trimmed to len.
            /// </summary>
            internal static byte[] EncryptDaysLeft(int daysLeft, DateTime lastUsed, string password)
            {
                var ms = new MemoryStream();
                var writer = new BinaryWriter(ms);
                writer.Write(daysLeft);
                writer.Write(lastUsed.Date.Ticks);
                writer.Flush();
                writer.Close();
                var data = ms.ToArray();
                var len = (uint) data.Length;
                var encryptedBytes = new byte[data.Length*2];
                Array.Copy(data, encryptedBytes, data.Length);
                SoftwareActivationClient.Encrypt(encryptedBytes, password, ref len, len*2);
                var encryptedData = new byte[len];
                Array.Copy(encryptedBytes, encryptedData, len);
                return encryptedData;
            }

            /// <summary>
            /// Accepts records whose days are at least -1 and whose ticks are non-negative; any
            /// decryption or read error returns false with daysLeft -1 and lastUsed at its default.
            /// The input array is overwritten with the plaintext.
            /// </summary>
            private static bool DecryptDaysLeft(byte[] encryptedData, string password, out int daysLeft, out DateTime lastUsed)
            {
                daysLeft = -1;
                lastUsed = default(DateTime);
                try
                {
                    var size = (uint) encryptedData.Length;
                    SoftwareActivationClient.Decrypt(encryptedData, password, ref size);
                    var clearBytes = new byte[size];
                    Array.Copy(encryptedData, clearBytes, size);
                    var dateDays = -1;
                    Int64 dateTicks = 0;
                    using (var ms = new MemoryStream(clearBytes))
                    {
                        using (var reader = new BinaryReader(ms))
                        {
                            dateDays = reader.ReadInt32();
                            dateTicks = reader.ReadInt64();
                        }
                    }
                    if (dateDays >= -1 && dateTicks >= 0)
                    {
                        daysLeft = dateDays;
                        lastUsed = new DateTime(dateTicks).Date;
                        return true;
                    }
                    else
                        return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            #endregion
        }

        /// <summary>
        /// Trial is the only named value, and as zero it is also the enum default.
        /// </summary>
        internal enum KeyType
        {
            Trial = 0,
        }
    }
}
