using System;

namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Provider based implementation of the asp: inline dialog.
    /// </summary>
    sealed class ProviderBasedInlineDialog
        : InlineDialogBase
    {
        /// <summary>
        /// Called each time the dialog builds its content, so each call can return a new control.
        /// </summary>
        private readonly Func<System.Web.UI.Control> _contentProvider;


        /// <summary>
        /// Returns new instance of the dialog.
        /// </summary>
        /// <param name="contentProvider">A provider to populate dialog's content.</param>
        public ProviderBasedInlineDialog(Func<System.Web.UI.Control> contentProvider)
        {
            if (contentProvider == null)
            {
                throw new ArgumentNullException("contentProvider");
            }

            _contentProvider = contentProvider;
        }


        /// <summary>
        /// Returns whatever the provider gives, without checks.
        /// </summary>
        protected override System.Web.UI.Control CreateContent()
        {
            return _contentProvider();
        }
    }
}
