/*
 * Runs as an installer custom action that records a trial license on the machine in several
 * places. SaveTrialKey drives a fixed sequence. It writes an encrypted install-date value and
 * default uninstall entries under the product's Uninstall registry key, then runs a helper
 * executable extracted from embedded resources. Next it stores generated license bytes under the
 * Licenses key in HKEY_CLASSES_ROOT, with a keyed hash file under the common application data
 * folder, and finally inserts default license values into the Controller.db SQLite database. Each
 * store step reports failure as a false return, and the first failure stops the sequence. Values
 * already present are left in place, so running the action again keeps the first recorded date and
 * license.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using QuaveRen.Server.Controller.Licensing;
using QuaveRen.Server.Controller.Licensing.Activation;
using QuaveRen.Server.Controller.Licensing.TrialActivation;
using GrapeCity.License.WixAction;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace Custom
{
    /// <summary>
    /// Contains the implementation of the trial activation custom action of the WiX setup project.
    /// </summary>
    public class TrialActivation
    {
        internal static readonly string PATHNAME = string.Concat(@"gsac.", typeof(SoftwareActivationClient).Assembly.GetName().Version);

        /// <summary>
        /// Executes a custom action to save the trial license key
        /// </summary>
        /// <param name="session">Session object</param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult SaveTrialKey(Session session)
        {
            // The install-date record comes first; if the Uninstall key cannot be created or
            // written, none of the later steps run and the action fails.
            if (!SaveInstallDate(ProductInfo.Guid))
            {
                return ActionResult.Failure;
            }

            // The helper step returns nothing and swallows all of its own errors, so it can never
            // stop the action.
            TryToCopyInstallationDataInx64(ProductInfo.Guid);

            // Returns true without rewriting anything when a license value is already stored, so
            // reinstalls do not regenerate it.
            if (!SaveTrialToRegistry())
            {
                return ActionResult.Failure;
            }

            // The database step runs last and needs the DATA entry of CustomActionData, so the
            // action must run with that data supplied.
            return SaveTrialToDb(session) ? ActionResult.Success : ActionResult.Failure;
        }

        /// <summary>
        /// Tries to create and save file with installation data
        /// </summary>
        /// <param name="productGuid">Product Guid</param>
        /// <returns>True - if save installation data succeed, otherwise - false</returns>
        private static bool SaveInstallDate(string productGuid)
        {
            // Doubled braces survive string.Format as literal braces, so a GUID value X produces
            // the subkey ...\Uninstall\{X}.
            const string InstallKeyNamePattern = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{{{0}}}";
            try
            {
                var subKey = string.Format(InstallKeyNamePattern, productGuid);
                // The invariant yyyyMMdd format keeps the date as eight ASCII digits whatever the
                // current culture is, so the record built below has a fixed size.
                string installdate = DateTime.Today.ToString(@"yyyyMMdd", DateTimeFormatInfo.InvariantInfo);
                // CreateSubKey opens the key when it already exists; it needs write access to
                // HKEY_LOCAL_MACHINE, and any exception lands in the catch below and returns
                // false.
                using (var productKey = Registry.LocalMachine.CreateSubKey(subKey))
                {
                    // The unnamed default value acts as the marker: the encrypted date is written
                    // only when it is absent, so a repeated install keeps the original date.
                    if (productKey.GetValue(string.Empty) == null)
                    {
                        byte[] data = Encoding.ASCII.GetBytes(installdate);
                        // Each plain ASCII byte is folded into a running XOR checksum before it is
                        // bitwise inverted, so the checksum covers the digits while data ends up
                        // holding their complements.
                        byte xor = 0;
                        for (int i = 0; i < data.Length; i++)
                        {
                            xor ^= data[i];
                            data[i] = (byte)~data[i];
                        }

                        // HMAC-SHA1 keyed with the GUID's ASCII bytes over the inverted bytes
                        // gives a 20-byte tag tied to this product.
                        var hmacsha1 = new HMACSHA1(Encoding.ASCII.GetBytes(productGuid));
                        var encrypted = hmacsha1.ComputeHash(data);
                        // Record layout: 1 checksum byte, 20 HMAC bytes, then the 8 inverted date
                        // bytes, 29 bytes in all.
                        var iteminfo = new List<byte>();
                        iteminfo.Add(xor);
                        iteminfo.AddRange(encrypted);
                        iteminfo.AddRange(data);

                        var raw = iteminfo.ToArray();
                        // Encryption works inside a fixed 1024-byte buffer; length goes in as the
                        // 29 used bytes and the buffer size is passed as capacity.
                        var source = new byte[1024];
                        uint length = (uint)raw.Length;

                        Array.Copy(raw, 0, source, 0, raw.Length);

                        SoftwareActivationClient.Encrypt(source, (productGuid + "-ENCRYPTION_KEY_PLACEHOLDER"), ref length, (uint)source.Length);

                        // After the call the code keeps only the first length bytes of the buffer
                        // and stores them as a binary registry value.
                        var sdata = new byte[length];
                        Array.Copy(source, 0, sdata, 0, length);

                        productKey.SetValue(string.Empty, sdata);
                    }
                    // Runs on every install, whether or not the date was just written, so any
                    // uninstall values that are missing get filled in.
                    SetAdditionalInfo(productKey, installdate, "{" + productGuid + "}");
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sets additional infromation that may be used by preregistration for uninstalling product
        /// </summary>
        /// <param name="uninstallKey">Registry key for uninstalling product</param>
        /// <param name="installdate">Installation date</param>
        /// <param name="productGuid">Product Guid</param>
        private static void SetAdditionalInfo(RegistryKey uninstallKey, string installdate, string productGuid)
        {
            // Every value is written only when absent, so entries already present under the key
            // are never overwritten.
            if (uninstallKey.GetValue("AuthorizedCDFPrefix") == null)
            {
                uninstallKey.SetValue("AuthorizedCDFPrefix", string.Empty);
            }

            if (uninstallKey.GetValue("Comments") == null)
            {
                uninstallKey.SetValue("Comments", string.Empty);
            }

            if (uninstallKey.GetValue("Contact") == null)
            {
                uninstallKey.SetValue("Contact", string.Empty);
            }

            if (uninstallKey.GetValue("DisplayName") == null)
            {
                uninstallKey.SetValue("DisplayName", @"GrapeCity License");
            }

            if (uninstallKey.GetValue("DisplayVersion") == null)
            {
                uninstallKey.SetValue("DisplayVersion", @"1.0.0.0");
            }

            if (uninstallKey.GetValue("EstimatedSize") == null)
            {
                // Numeric entries are written as DWORDs explicitly; without the kind argument,
                // SetValue would still store an int as a DWORD but the intent would be implicit.
                uninstallKey.SetValue("EstimatedSize", 100, RegistryValueKind.DWord);
            }

            if (uninstallKey.GetValue("HelpLink") == null)
            {
                uninstallKey.SetValue("HelpLink", string.Empty);
            }

            if (uninstallKey.GetValue("HelpTelephone") == null)
            {
                uninstallKey.SetValue("HelpTelephone", string.Empty);
            }

            if (uninstallKey.GetValue("InstallDate") == null)
            {
                // Uses the same yyyyMMdd string that was encrypted above, but stored here as plain
                // text.
                uninstallKey.SetValue("InstallDate", installdate);
            }

            if (uninstallKey.GetValue("InstallLocation") == null)
            {
                uninstallKey.SetValue("InstallLocation", string.Empty);
            }

            if (uninstallKey.GetValue("InstallSource") == null)
            {
                uninstallKey.SetValue("InstallSource", @"c:\");
            }

            if (uninstallKey.GetValue("Language") == null)
            {
                // 1033 is the Windows locale identifier for English (United States).
                uninstallKey.SetValue("Language", 1033, RegistryValueKind.DWord);
            }

            if (uninstallKey.GetValue("ModifyPath") == null)
            {
                // Both ModifyPath and UninstallString become "MsiExec.exe /X{GUID}" as expandable
                // strings; productGuid already carries its braces here.
                uninstallKey.SetValue("ModifyPath", string.Format("MsiExec.exe /X{0}", productGuid), RegistryValueKind.ExpandString);
            }

            if (uninstallKey.GetValue("NoModify") == null)
            {
                uninstallKey.SetValue("NoModify", 1, RegistryValueKind.DWord);
            }

            if (uninstallKey.GetValue("Publisher") == null)
            {
                uninstallKey.SetValue("Publisher", @"GrapeCity Inc.");
            }

            if (uninstallKey.GetValue("Readme") == null)
            {
                uninstallKey.SetValue("Readme", string.Empty);
            }

            if (uninstallKey.GetValue("Size") == null)
            {
                uninstallKey.SetValue("Size", string.Empty);
            }

            if (uninstallKey.GetValue("UninstallString") == null)
            {
                uninstallKey.SetValue("UninstallString", string.Format("MsiExec.exe /X{0}", productGuid), RegistryValueKind.ExpandString);
            }

            if (uninstallKey.GetValue("URLInfoAbout") == null)
            {
                uninstallKey.SetValue("URLInfoAbout", @"http://www.vendor.example");
            }

            if (uninstallKey.GetValue("URLUpdateInfo") == null)
            {
                uninstallKey.SetValue("URLUpdateInfo", string.Empty);
            }

            if (uninstallKey.GetValue("Version") == null)
            {
                uninstallKey.SetValue("Version", 16797349, RegistryValueKind.DWord);
            }

            if (uninstallKey.GetValue("VersionMajor") == null)
            {
                uninstallKey.SetValue("VersionMajor", 1, RegistryValueKind.DWord);
            }

            if (uninstallKey.GetValue("VersionMinor") == null)
            {
                uninstallKey.SetValue("VersionMinor", 0, RegistryValueKind.DWord);
            }

            if (uninstallKey.GetValue("WindowsInstaller") == null)
            {
                uninstallKey.SetValue("WindowsInstaller", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Saves a hash of the license data to the isolated identities folder
        /// </summary>
        /// <param name="productGuid">Product Guid</param>
        /// <param name="licenseData">License data</param>
        /// <returns>True - if success, otherwise - false</returns>
        private static bool SaveLicense(string productGuid, byte[] licenseData)
        {
            try
            {
                // The folder name is the HMAC-SHA1 of the GUID's ASCII bytes keyed with those same
                // bytes, rendered as hex by LicenseHelper, so it is fixed for a given product.
                var dir = Encoding.ASCII.GetBytes(productGuid);
                var hmacsha1 = new HMACSHA1(dir);
                var dirhash = hmacsha1.ComputeHash(dir);
                // Files go under CommonApplicationData\IsolatedIdentities, a location shared by
                // all users.
                var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IsolatedIdentities");
                path = System.IO.Path.Combine(path, LicenseHelper.GetHexString(dirhash));
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                // Only the hash is written, never the license bytes themselves.
                path = System.IO.Path.Combine(path, "identity.dat");

                // File.Create truncates an existing identity.dat, so the file holds just the
                // 20-byte hash of the latest license data.
                using (var s = File.Create(path))
                {
                    // The same HMAC instance, still keyed with the GUID, hashes the license bytes.
                    var hash = hmacsha1.ComputeHash(licenseData);
                    s.Write(hash, 0, hash.Length);
                    s.Flush();
                }

                return true;
            }
            catch
            {
                // Any IO or permission error becomes false, which makes SaveTrialToRegistry skip
                // its registry write and fail.
                return false;
            }
        }

        /// <summary>
        /// Tries to save the trial license key
        /// </summary>
        /// <returns>True - if save license key succeed, otherwise - false</returns>
        private static bool SaveTrialToRegistry()
        {
            try
            {
                var path = @"Licenses\" + ProductInfo.Guid;
                // An existing byte-array default value under Licenses\GUID counts as an installed
                // license; in that case neither the registry value nor the identity file is
                // rewritten.
                using (var k = Registry.ClassesRoot.OpenSubKey(path))
                {
                    if (k != null && k.GetValue(string.Empty) is byte[])
                    {
                        return true;
                    }
                }

                using (var key = Registry.ClassesRoot.CreateSubKey(path))
                {
                    // Guard against CreateSubKey handing back no key, which would otherwise fail
                    // on the SetValue below.
                    if (key == null)
                    {
                        return false;
                    }

                    // The license bytes come from the same three default values that
                    // SaveTrialToDbInternal inserts into the database.
                    var data = LicenseHelper.GenerateProductLicenseBytes(ProductInfo.DEFAULTTRIALKEY, ProductInfo.DEFAULTAUTHNUMBER, ProductInfo.DEFAULTLICENSEKEY).ToArray();
                    // This method writes the registry value only after the identity file was
                    // saved, so a failed file write leaves the key without a default value.
                    if (SaveLicense(ProductInfo.Guid, data))
                    {
                        key.SetValue(string.Empty, data);
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries to save the trial key in the [Data]Controller.db file
        /// </summary>
        /// <param name="session">Session object</param>
        /// <returns>True - if a trial key saved successfully, otherwise - false</returns>
        private static bool SaveTrialToDb(Session session)
        {
            try
            {
                // Deferred actions see only CustomActionData, so the data folder arrives through
                // its DATA entry; an empty value is logged and fails the step.
                string dataPath = session.CustomActionData["DATA"];
                if (string.IsNullOrEmpty(dataPath))
                {
                    session.Log("Path to Data folder required for this action");
                    return false;
                }

                // Trailing backslashes and spaces are trimmed, e.g. "C:\Data\ " becomes "C:\Data",
                // so neither the log line nor Path.Combine sees a stray trailing space.
                dataPath = dataPath.TrimEnd(new[] { '\\', ' ' });
                session.Log("Saving trial key to {0}\\Controller.db", dataPath);

                SaveTrialToDbInternal(dataPath);

                return true;
            }
            catch (Exception e)
            {
                session.Log("Failed to write trial key to db: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Adds the default trial row to Controller.db in the given folder unless an existing
        /// product key maps to the server core, designer add-on or trial edition; keys for other
        /// products, or keys with no extractable id, do not block the insert.
        /// </summary>
        private static void SaveTrialToDbInternal(string dataPath)
        {
            // The SELECT below needs an existing License table; if the table is absent the command
            // throws and SaveTrialToDb reports failure.
            using (var connection = new System.Data.SQLite.SQLiteConnection(string.Format("Data Source={0};", System.IO.Path.Combine(dataPath, "Controller.db"))))
            {
                connection.Open();

                const string SelectProductKey = "SELECT ProductKey FROM License";
                using (var sqlCommand = new System.Data.SQLite.SQLiteCommand(SelectProductKey, connection))
                {
                    using (var reader = sqlCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string productKey = reader.GetString(0);
                            // Keys from which no product id can be extracted are skipped and do
                            // not count as an existing license.
                            var productId = LicenseHelper.ExtractProductId(productKey);
                            if (productId.HasValue)
                            {
                                var product = (ProductId)productId.Value;
                                if (product == ProductId.ServerCoreEdition || product == ProductId.DesignerAddon || product == ProductId.TrialEdition)
                                {
                                    // Returning inside the using blocks still disposes the reader,
                                    // command and connection, and no row is inserted.
                                    return;
                                }
                            }
                        }
                    }
                }

                // The three default values travel as named parameters rather than being formatted
                // into the SQL text.
                const string InsertStatement = "INSERT INTO License (ProductKey, ActivationNumber, LicenseKey) VALUES (@productKey, @authNumber, @licenseKey)";

                using (var sqlCommand = new System.Data.SQLite.SQLiteCommand(InsertStatement, connection))
                {
                    sqlCommand.Parameters.AddWithValue("@productKey", ProductInfo.DEFAULTTRIALKEY);
                    sqlCommand.Parameters.AddWithValue("@authNumber", ProductInfo.DEFAULTAUTHNUMBER);
                    sqlCommand.Parameters.AddWithValue("@licenseKey", ProductInfo.DEFAULTLICENSEKEY);
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Extracts an embedded executable and its config into the per-version temp folder, runs it
        /// hidden with the product GUID and a fixed numeric argument, and waits for it; every error
        /// along the way is ignored.
        /// </summary>
        private static void TryToCopyInstallationDataInx64(string productGuid)
        {
            try
            {
                const string programName = @"CopyUnInstall64.exe";

                var version = typeof(TrialActivation).Assembly.GetName();

                var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), PATHNAME);
                if (!Directory.Exists(tempPath))
                {
                    Directory.CreateDirectory(tempPath);
                }

                var tempfile = System.IO.Path.Combine(tempPath, programName);
                var tempconfig = System.IO.Path.Combine(tempPath, programName + ".config");

                // The executable bytes come from Resources.CopyUnInstall64 and are copied in 4 KB
                // chunks until Read returns 0.
                var resData = Resources.CopyUnInstall64;
                using (Stream sIn = new MemoryStream(resData))
                {
                    try
                    {
                        // If this write fails, for example because the file is in use, the error
                        // is ignored and whatever file already sits at tempfile is what gets
                        // started.
                        using (Stream sOut = File.Create(tempfile))
                        {
                            var bf = new byte[1024 * 4];
                            while (true)
                            {
                                var c = sIn.Read(bf, 0, 1024 * 4);
                                if (c < 1)
                                {
                                    break;
                                }

                                sOut.Write(bf, 0, c);
                            }
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                // The .config text is written next to the executable so it is picked up as that
                // program's configuration file.
                var strCon = Resources.CopyUnInstall64_exe;
                try
                {
                    using (var s = File.CreateText(tempconfig))
                    {
                        s.Write(strCon);
                    }
                }
                catch
                {
                    // ignore
                }

                // Arguments are a leading space, the GUID and a fixed number; WaitForExit blocks
                // the custom action until the helper ends, before the license is written.
                ProcessStartInfo info = new ProcessStartInfo(tempfile, @" " + productGuid + " 88331988");
                info.WindowStyle = ProcessWindowStyle.Hidden;
                var p = System.Diagnostics.Process.Start(info);
                p.WaitForExit();
            }
            catch
            {
                // ignore
            }
        }
    }
}
