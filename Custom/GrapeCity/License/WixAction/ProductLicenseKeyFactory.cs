/*
 * Builds IProductLicenseKey objects through a private implementation, so callers only see the
 * interface. Every overload passes false for OfflineActivation.
 */
using System;

namespace GrapeCity.License.WixAction
{
    internal static class ProductLicenseKeyFactory
    {
        public static IProductLicenseKey Create(string productKey, string authNumber, string licenseKey)
        {
            // Uses today's date as the authentication date.
            return Create(productKey, authNumber, licenseKey, DateTime.Today);
        }

        public static IProductLicenseKey Create(string productKey, string authNumber, string licenseKey, DateTime authDate)
        {
            return new ProductLicenseKey(productKey, authNumber, licenseKey, authDate, false);
        }

        /// <summary>
        /// Creates a key with empty strings. Saving it would encode only the 8-digit date, so
        /// reading it back would fail the 84-character check and report Damaged.
        /// </summary>
        public static IProductLicenseKey Create(DateTime authDate)
        {
            return new ProductLicenseKey(string.Empty, string.Empty, string.Empty, authDate, false);
        }

        /// <summary>
        /// The properties have public setters, so holders of the object can change any field after
        /// creation.
        /// </summary>
        private class ProductLicenseKey : IProductLicenseKey
        {
            public ProductLicenseKey(string productKey, string authNumber, string licenseKey, DateTime authDate, bool offlineActivation)
            {
                this.ProductKey = productKey;
                this.AuthenticationDate = authDate;
                this.LicenseKey = licenseKey;
                this.AuthenticationNumber = authNumber;
                this.OfflineActivation = offlineActivation;
            }

            public string ProductKey { get; set; }
            public string AuthenticationNumber { get; set; }
            public string LicenseKey { get; set; }
            public DateTime AuthenticationDate { get; set; }
            public bool OfflineActivation { get; set; }
        }
    }
}
