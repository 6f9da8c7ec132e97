/*
 * Decides whether the designer add-on is licensed. Missing controller license info, which includes
 * having no license manager, counts as licensed. Missing add-on info does not, and otherwise only
 * the Trial and Activated statuses pass. CheckDesignerAddonLicense turns a failed check into a
 * LicensingException with a localized message.
 */
using QuaveRen.Server.Licensing;
using QuaveRen.Server.Management.Resources;

using System;

namespace QuaveRen.Server.Management.Controls
{
    internal static class LicenceChecker
	{
		public static bool HasDesignerAddonLicense
		{
			get
			{
				LicenseInfo controllerInfo = LicenceChecker.GetLicenseInfo(SubjectFactory.GetControllerId());
				LicenseInfo designerAddonInfo = LicenceChecker.GetLicenseInfo(SubjectFactory.GetDesignerAddonId());
				// A null here also covers the case where no ILicenseManager service is registered,
				// since GetLicenseInfo then returns null.
				if (controllerInfo == null)
				{
					return true;
				}
				if (designerAddonInfo == null)
				{
					return false;
				}
				if (designerAddonInfo.Status == LicenseStatus.Trial)
				{
					return true;
				}
				// Like the site map filter, this check accepts Trial and Activated.
				return designerAddonInfo.Status == LicenseStatus.Activated;
			}
		}

		public static void CheckDesignerAddonLicense()
		{
			if (!LicenceChecker.HasDesignerAddonLicense)
			{
				throw new LicensingException(SR.Error_DesignerAddonIsNotLicenced);
			}
		}

		/// <summary>
		/// Returns null instead of throwing when the license manager service is unavailable.
		/// </summary>
		private static LicenseInfo GetLicenseInfo(Guid componentId)
		{
			ILicenseManager service = ServiceFactory.Instance.Get<ILicenseManager>();
			if (service == null)
			{
				return null;
			}
			return service.GetLicenseInfo(componentId);
		}
	}
}
