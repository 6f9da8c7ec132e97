using System;
using Microsoft.Win32;

namespace Custom
{
	/// <summary>
	/// Tells whether this machine is a domain controller and names its domain, for the accounts the
	/// services run under.
	/// </summary>
	internal static class DomainHelper
	{
		/// <summary>
		/// Windows records the product type as "LanmanNT" on a domain controller ("WinNT" on a
		/// workstation, "ServerNT" on a member server).
		/// </summary>
		public static bool IsDomainController()
		{
			using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
			{
				return key != null && string.Equals(key.GetValue("ProductType") as string, "LanmanNT", StringComparison.OrdinalIgnoreCase);
			}
		}

		/// <summary>
		/// The short (NetBIOS) name of the domain, as it is written before an account name.
		/// </summary>
		public static string GetDomainName()
		{
			return Environment.UserDomainName;
		}
	}
}
