/*
 * Static facade over the license manager, which is resolved from ServiceFactory on each call.
 * Lookup, insert and remove pass straight through. Select turns the manager's licenses into
 * LicenseContract objects and swallows failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Management
{
    internal static class LicenseDataSource
    {
        private static ILicenseManager LicenseManager
        {
            get
            {
                return ServiceFactory.Instance.Get<ILicenseManager>();
            }
        }

        public static string GetActivationKey(string productKey)
        {
            return LicenseManager.GetActivationKey(productKey);
        }

        public static ICollection<LicenseContract> Select()
        {
            try
            {
                IEnumerable<LicenseInfo> licenses = LicenseManager.GetLicenses();

                // ToArray has to run inside the try, or contract constructor exceptions would
                // escape later during enumeration.
                return licenses.Select(x => new LicenseContract(x)).ToArray();
            }
            catch (System.Exception)
            {
                // Any exception gives an empty list, so a failure looks the same to callers as
                // having no licenses.
                return new LicenseContract[0];
            }
        }

        public static void Insert(string serialKey, string activationKey, string licenseKey)
        {
            LicenseManager.AddLicense(serialKey, activationKey, licenseKey);
        }

        public static void Remove(string serialKey)
        {
            LicenseManager.RemoveLicense(serialKey);
        }
    }
}
