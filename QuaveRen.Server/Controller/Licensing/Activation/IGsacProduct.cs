/*
 * Declares a vendor number and a mapping from a product and license status to a package code.
 */
using QuaveRen.Server.Controller.Licensing.Gsac;
using QuaveRen.Server.Licensing;

namespace QuaveRen.Server.Controller.Licensing.Activation
{
    internal interface IGsacProduct
    {
        int VendorId { get; }

        PackageCode ResolvePackage(ProductId productId, LicenseStatus licenseStatus);
    }
}
