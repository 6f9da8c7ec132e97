/*
 * Templated control that loads the embedded license dialog template. Its action handler reads the
 * "_productKey" text box, strips hyphens from the key and stores it through LicenseDataSource.
 */
using QuaveRen.Server.Management.Resources;

using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
	public sealed class JpLicenseControl : TemplatedControl
	{
		public JpLicenseControl()
		{
		}

		public void ActionHandler(object sender, EventArgs eventArgs)
		{
			string text = base.Container.FindControl<TextBox>("_productKey").Text;
			// An empty text box adds nothing. Otherwise hyphens are removed before insertion, so
			// "AB-CD-EF" is stored as "ABCD".
			if (!string.IsNullOrEmpty(text))
			{
				JpLicenseControl.TrimKey(ref text);
				LicenseDataSource.Insert(text, null, null);
			}
		}

		protected override ITemplate GetDefaultTemplate()
		{
			return new UserTemplate(EmbeddedResourceManager.GetVirtualPath("QuaveRen.Server.Management.Resources.Templates.JpLicenseDialog.ascx"));
		}

		private static void TrimKey(ref string key)
		{
			if (!string.IsNullOrEmpty(key))
			{
				key = key.Replace("-", "");
			}
		}
	}
}
