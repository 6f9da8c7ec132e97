/*
 * Renders grid cell values as hyperlinks by overriding the base cell template's hooks. The
 * template creates a HyperLink and writes and reads the cell text through its Text property. After
 * the base class post-processes a data item, an optional callback turns that data item into the
 * link's target URL.
 */
using System;
using System.Web.UI.WebControls;

namespace QuaveRen.Server.Management.Controls
{
    internal sealed class NavigatableGridCellTemplate : GridCellTemplate
    {
        public NavigatableGridCellTemplate(string baseId, string expression)
            : base(baseId, expression)
        {
        }

        public NavigatableGridCellTemplate(string baseId, string expression, string dataFormatString)
            : base(baseId, expression, dataFormatString)
        {
        }

        /// <summary>
        /// Maps a row's data item to its link URL. If this stays null, no NavigateUrl is set and
        /// the cell shows only text.
        /// </summary>
        public Func<object, string> ResolveNavigationCommand { get; set; }

        /// <summary>
        /// SetText, ExtractText and PostProcessDataItem cast the control to HyperLink, so they rely
        /// on this method returning one.
        /// </summary>
        protected override WebControl CreateControl()
        {
            return new HyperLink();
        }

        protected override void SetText(WebControl control, string text)
        {
            ((HyperLink)control).Text = text;
        }

        protected override string ExtractText(WebControl control)
        {
            return ((HyperLink)control).Text;
        }

        protected override void PostProcessDataItem(WebControl control, object dataItem)
        {
            // The base processing runs before the URL is assigned.
            base.PostProcessDataItem(control, dataItem);
            
            if (ResolveNavigationCommand == null)
            {
                return;
            }

            ((HyperLink)control).NavigateUrl = ResolveNavigationCommand(dataItem);
        }
    }
}
