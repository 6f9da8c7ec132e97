/*
 * An inline dialog whose content comes from a delegate passed at construction, which must not be
 * null and is called when the base class lays out its table during OnInit.
 */
using System;
using System.Web.UI;

namespace QuaveRen.Server.Management.Controls
{
	internal sealed class ProviderBasedInlineDialog : InlineDialogBase
	{
		private readonly Func<Control> _contentProvider;

		public ProviderBasedInlineDialog(Func<Control> contentProvider)
		{
			if (contentProvider == null)
				
				throw new ArgumentNullException("contentProvider");

			_contentProvider = contentProvider;
		}

		protected override Control CreateContent()
		{
			return _contentProvider();
		}
	}
}
