/*
 * Validates serial keys and licenses through the Gsac licensing library. A serial key is parsed to
 * its product id, which decides the package code in ExtractPackageCode. In CheckLicense the same
 * id, together with the license status, is passed to the injected product to resolve the package.
 * Activation keys come straight from the library, and deactivation is not supported.
 */
using System;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing.Activation
{
    internal sealed class GsacActivationSystem : IActivationSystem
    {
        internal const int VendorId = 7;

        /// <summary>
        /// Supplies the vendor id passed to the library and resolves the package for a product id
        /// and status.
        /// </summary>
        private readonly IGsacProduct _product;

        public GsacActivationSystem(IGsacProduct product)
        {
            if (product == null)
                throw new ArgumentNullException("product");
            _product = product;
        }

        /// <summary>
        /// A key of a product this system does not know throws ActivationException.
        /// </summary>
        public void ValidateSerialKey(string serialKey)
        {
            // The package code is discarded; only the exception thrown for an unknown product
            // matters.
            ExtractPackageCode(serialKey);
        }

		public string CreateActivationKey()
	    {
		    return Gsac.LicenseApi.GetActivationKey();
	    }

	    public void CreateDeactivationKey(PackageCode packageId, string serialKey, string activationKey, out string deactivationKey)
        {
            throw new NotSupportedException();
        }

        public LicenseValidationResult CheckLicense(string serialKey, string activationKey, string licenseKey)
	    {
			// A null or empty activation key or license key is rejected before the serial key is
			// parsed or the library is called.
			if(string.IsNullOrEmpty(activationKey) || string.IsNullOrEmpty(licenseKey)) return new LicenseValidationResult(false, false ,0);

			try
			{
				// The product the serial key names decides the package, with the licence status.
				var id = (ProductId)Gsac.ProductKey.Parse(serialKey).ProductId;
				var result = Gsac.LicenseApi.CheckLicense(_product.VendorId, (int)id, serialKey, activationKey, licenseKey);
				var checkedResult = new LicenseValidationResult(result.IsValid, result.IsTrial, result.DaysLeft);
				// The interim result exists to reuse IsExpired. Invalid wins, then an expired
				// trial, then any trial, else Activated: a valid trial with 0 days left is
				// Expired, and one with 5 days left is Trial.
				var status = !checkedResult.IsValid ? LicenseStatus.Invalid : checkedResult.IsExpired ? LicenseStatus.Expired : checkedResult.IsTrial ? LicenseStatus.Trial : LicenseStatus.Activated;
				return new LicenseValidationResult(result.IsValid, result.IsTrial, result.DaysLeft, _product.ResolvePackage(id, status));
			}
			catch (ActivationException)
			{
				// An ActivationException thrown inside the try yields an invalid result instead of
				// propagating; other exception types pass through.
				return new LicenseValidationResult(false, false, 0);
			}
        }

        /// <summary>
        /// Maps the three packages back to their product ids, the reverse of the first three cases
        /// in ExtractPackageCode; any other package gives product id 0.
        /// </summary>
        private static ProductId PackageIdToProductId(PackageCode packageId)
        {
            switch (packageId)
            {
                case PackageCode.ReportingServerCore:
                    return ProductId.ServerCoreEdition;
                case PackageCode.WebReportDesignerAddon:
                    return ProductId.DesignerAddon;
                case PackageCode.FreeTrial:
                    return ProductId.TrialEdition;
                default:
                    return 0;
            }
        }

        public PackageCode ExtractPackageCode(string serialKey)
        {
            var pkey = Gsac.ProductKey.Parse(serialKey);
            var productId = (ProductId)pkey.ProductId;

            // Three product ids map to packages. The twelve ids listed after them return
            // default(PackageCode), and any unlisted id throws ActivationException.
            switch (productId)
            {
                case ProductId.ServerCoreEdition:
                    return PackageCode.ReportingServerCore;
                case ProductId.DesignerAddon:
                    return PackageCode.WebReportDesignerAddon;
                case ProductId.TrialEdition:
                    return PackageCode.FreeTrial;
                case ProductId.SmallBusinessEdition:
                case ProductId.EnterpriseEdition:
                case ProductId.SoftAndSaaSEdition:
                case ProductId.EnterpriseEditionAgent:
                case ProductId.SoftAndSaaSAgent:
                case ProductId.TrialEditionOfV1:
                case ProductId.Ar8ServerCoreEdition:
                case ProductId.Ar8DesignerAddon:
                case ProductId.Ar8TrialEdition:
                case ProductId.Ar9ServerCoreEdition:
                case ProductId.Ar9DesignerAddon:
                case ProductId.Ar9TrialEdition:
                    return default(PackageCode);
                default:
                    throw new ActivationException(Errors.InvalidProductKey);
            }
        }

        private static class Errors
        {
            public const string InvalidProductKey = "Specified product key is not valid.";
        }
    }
}
