using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing.Activation
{
    /// <summary>
    /// The product line whose keys the controller accepts: the server core (a trial key, or a
    /// core key while on trial, gives the Core package, a full core key the Pro package) and the
    /// web designer add-on.
    /// </summary>
    internal sealed class EnProduct : IGsacProduct
    {
        public int VendorId
        {
            get { return GsacActivationSystem.VendorId; }
        }

        public PackageCode ResolvePackage(ProductId productId, LicenseStatus licenseStatus)
        {
            switch (productId)
            {
                case ProductId.ServerCoreEdition:
                    return licenseStatus == LicenseStatus.Trial || licenseStatus == LicenseStatus.Expired ? PackageCode.Core : PackageCode.Pro;
                case ProductId.TrialEdition:
                    return PackageCode.Core;
                case ProductId.DesignerAddon:
                    return PackageCode.Designer;
                default:
                    return PackageCode.Undefined;
            }
        }
    }
}
