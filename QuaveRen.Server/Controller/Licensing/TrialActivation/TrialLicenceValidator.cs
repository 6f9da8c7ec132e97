/*
 * Implements ILicenseValidator for trial keys by running RegistryLicenseProvider against the real
 * Windows registry and file system, using fixed product GUID, vendor and product IDs.
 * RequiredForKey claims serial keys whose parsed product ID matches and whose license type is
 * Trust. CheckLicense reports the registry-backed trial state. Any non-zero status from the
 * provider is traced as a warning and becomes an invalid result.
 */
using System;
using System.IO;
using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Controller.Licensing.Gsac;
using QuaveRen.Server.Diagnostics;
using QuaveRen.Server.Licensing;
using Registry = Microsoft.Win32.Registry;
using RegistryValueKind = Microsoft.Win32.RegistryValueKind;

namespace QuaveRen.Server.Controller.Licensing.TrialActivation
{
    internal class TrialLicenceValidator : ILicenseValidator
    {
        #region Registry trial license support
        private const string LicenseProductGuid = "8E4DCCEF-F99C-4A71-A0D9-DF6491042B21";
        private const ushort VendorId = 7;
        private const ushort ProductId = 55;

        /// <summary>
        /// Stateless instances shared by every call.
        /// </summary>
        private static readonly RegistryStorage RegistryStorageInstance = new RegistryStorage();
        private static readonly FileStorage FileStorageInstance = new FileStorage();

        /// <summary>
        /// Full key paths are the root key's name plus the subkey. Registry.GetValue returns null
        /// when the key is missing, and Registry.SetValue creates the key when needed.
        /// </summary>
        private class RegistryStorage : IRegistryStorage
        {
            public object GetValue(RegistryRoot root, string key, string valueName)
            {
                return Registry.GetValue(GetRootName(root) + "\\" + key, valueName, null);
            }

            public void SetValue(
                RegistryRoot root, string key, string valueName, object value, RegistryValueKind valueKind)
            {
                Registry.SetValue(GetRootName(root) + "\\" + key, valueName, value, valueKind);
            }

            public bool KeyExists(RegistryRoot root, string key)
            {
                using (var k = GetRootKey(root).OpenSubKey(key))
                {
                    return null != k;
                }
            }

            private string GetRootName(RegistryRoot root)
            {
                return GetRootKey(root).Name;
            }

            private Microsoft.Win32.RegistryKey GetRootKey(RegistryRoot root)
            {
                switch (root)
                {
                    case RegistryRoot.ClassesRoot:
                        return Registry.ClassesRoot;
                    case RegistryRoot.CurrentUser:
                        return Registry.CurrentUser;
                    case RegistryRoot.LocalMachine:
                        return Registry.LocalMachine;
                    default:
                        // Only the three roots above map to registry hives.
                        throw new ArgumentException("Unknown root type " + root);
                }
            }
        }

        private class FileStorage : IFileStorage
        {
            public bool FileExists(string path)
            {
                return File.Exists(path);
            }

            /// <summary>
            /// File.OpenRead throws FileNotFoundException when the file is absent.
            /// </summary>
            public byte[] ReadFileData(string path)
            {
                using (var s = File.OpenRead(path))
                {
                    var data = new byte[s.Length];
                    s.Read(data, 0, data.Length);
                    return data;
                }
            }

            /// <summary>
            /// Creates the parent folder first. OpenWrite overwrites from offset 0, so a record of
            /// the same length, as EncryptDaysLeft produces, replaces the old bytes.
            /// </summary>
            public void WriteFileData(string path, byte[] data)
            {
                var fi = new FileInfo(path);
                if (!fi.Directory.Exists)
                {
                    fi.Directory.Create();
                }

                using (var s = fi.OpenWrite())
                {
                    s.Write(data, 0, data.Length);
                }
            }
        }
        #endregion

        /// <summary>
        /// A null license, meaning any non-zero provider status, gives an invalid trial result with
        /// -1 days. Otherwise validity needs both Exist and Valid, and the trial flag is the
        /// inverse of FullFunction.
        /// </summary>
        public LicenseValidationResult CheckLicense(string serialKey, string activationKey, string licenseKey)
        {
            var license = GetLicenseFromRegistry();
            if (license == null)
            {
                return new LicenseValidationResult(false, true, -1);
            }
            // A trial key licenses the core package.
            return new LicenseValidationResult(license.Exist && license.Valid, !license.FullFunction, license.DaysLeft, PackageCode.Core);
        }

        /// <summary>
        /// A serial key that fails to parse throws ActivationException, which means this validator
        /// does not apply.
        /// </summary>
        public bool RequiredForKey(string serialKey)
        {
            try
            {
                var code = ProductKey.Parse(serialKey);
                return code.ProductId == ProductId && code.LicenseType == LicenseType.Trust;
            }
            catch (ActivationException)
            {
                return false;
            }
        }

        private static RegistryLicenseProvider.PowerToolsLicense GetLicenseFromRegistry()
        {
            // Codes 1 to 5 explain why license is null; see
            // RegistryLicenseProvider.GetLicenseFromRegistry.
            var status = RegistryLicenseProvider.GetLicenseFromRegistry(RegistryStorageInstance, FileStorageInstance, Product, out var license);
            if (status > 0) //0 == Success
            {
                DiagContext.Controller.TraceWarning("Failed to validate trial license, error code: {0}", status);
            }
            return license;
        }

        /// <summary>
        /// Each read builds a new ProductInfo from the constants above.
        /// </summary>
        private static RegistryLicenseProvider.ProductInfo Product
        {
            get
            {
                return new RegistryLicenseProvider.ProductInfo(VendorId, ProductId, LicenseProductGuid);
            }
        }
    }
}
