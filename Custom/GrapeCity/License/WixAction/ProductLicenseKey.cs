/*
 * Declares a registry status enum and an interface holding a license's keys and authentication
 * date.
 */
using System;

namespace GrapeCity.License.WixAction
{
	enum RegistryStatus
	{
		Success,
		NotExist,
		Damaged,
	}

	interface IProductLicenseKey
	{
		string ProductKey { get; set; }

		string AuthenticationNumber { get; set; }

		string LicenseKey { get; set; }

		DateTime AuthenticationDate { get; set; }
	}
}
