/*
** HtmlLinkProvider class 
** Class for providing html links for interactive reports.
** It defines methods that convert document links elements to html-links with specified
** settings based on the format presented in link.
** Implements ILinkProvider
*/

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GrapeCity.QuaveRen.Export.Html.Page;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using GrapeCity.QuaveRen.Extensibility.Layout;
using QuaveRen.Server.Runner.Resources;

namespace QuaveRen.Server.Runner.Executing.DDR
{
    /// <summary>
    /// Produces the link strings and icon images that the interactivity renderer writes. Bookmark
    /// targets become numeric ids, drillthroughs become URLs with escaped parameters, and sort and
    /// toggle icons become PNG data URIs chosen from the area's interactivity metadata. Document
    /// map, find and the toggle action links are returned empty.
    /// </summary>
    internal sealed class HtmlLinkProvider : ILinkProvider
    {
        #region Private Properties

        private const string ToggleKey = ".toggle";
        private const string SortKey = ".sorting";
        private const string InteractivityKey = ".Interactivity";
        private const string CollapsedStateName = "Collapsed";
        /// <summary>
        /// The prefix ends with a space, and GetBase64EncodedImage prepends it to the encoded PNG.
        /// </summary>
        private static readonly string base64ImagePrefix = "data:image/png;base64, ";

        /// <summary>
        /// Cached data-URI strings. Each is filled on first use by its matching property and reused
        /// after that.
        /// </summary>
        private string _collapsedImage, _expandedImage;


        // lazy init - the images are not created until some report will be rendered with the 'visibility/sorting toggle' images
        private string _sortingAscImage, _sortingDescImage, _sortingNoneImage;

        #endregion

        #region Public Methods

        /// <summary>
        /// Formats "PageNumber=N,Target=ID", so an entry on page 3 gives "PageNumber=3,Target="
        /// followed by the hash id of its ID. A null entry or null context yields an empty string.
        /// </summary>
        public string BookmarkLink(IMetadataDictionaryEntry entry, IHtmlRenderingExtensionContext context)
        {
            if (entry == null || context == null)
                return string.Empty;
            return $"PageNumber={entry.LayoutArea.Page.PageNumber.ToString(CultureInfo.InvariantCulture)},Target={BookmarkLinkTarget(entry.ID, context)}";
        }

        public string BookmarkLinkTarget(string targetName, IHtmlRenderingExtensionContext context)
        {
            return GetHashId(targetName);
        }

        public string DocumentMapLink(IMetadataDictionaryEntry dictionaryEntry,
            IHtmlRenderingExtensionContext context)
        {
            return string.Empty;
        }

        public string DocumentMapTarget(string targetName, IHtmlRenderingExtensionContext context)
        {
            return string.Empty;
        }

        /// <summary>
        /// Builds "./?ReportId=id". When there are parameters not marked Omit, it appends
        /// "&amp;Parameters=" followed by name=values pairs, joined through JoinEscaped with ';'
        /// between pairs and ',' between values. A report name without a scheme is first wrapped as
        /// a report resource link, so Resolve can read its Id.
        /// </summary>
        public string DrillthroughLink(IAction action, IHtmlRenderingExtensionContext context)
        {
            if (action?.Drillthrough == null || string.IsNullOrEmpty(action.Drillthrough.ReportName))
                return string.Empty;
          
            var link = action.Drillthrough.ReportName;
            if (!ResourceLink.HasSchema(link))
                link = ResourceLink.Create(ResourceLinkType.Report, link).ToString();
            var resourceLink = ResourceLink.Resolve(link);

            var reportUrl = new StringBuilder($@"./?ReportId={resourceLink.Id}");
            var parameters = action.Drillthrough.Parameters.Where(p => !p.Omit).ToList();
            if (parameters.Count > 0)
            {
                reportUrl.Append("&Parameters=");
                var paramsArray = new List<string>();
                foreach (var p in parameters)
                {
                    paramsArray.Add(new[] {Uri.EscapeDataString(p.Name), ConvertParameterValue(p.Value).JoinEscaped(',')}.JoinEscaped('='));
                }
                reportUrl.Append(paramsArray.JoinEscaped(';'));
            }

            return reportUrl.ToString();
        }

        public string VisibilityToggleLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
        {
            return string.Empty;
        }

        public string FindLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context, string searchString)
        {
            return string.Empty;
        }

        public string Hyperlink(IAction action, IHtmlRenderingExtensionContext context)
        {
            return action != null ? action.HyperLink : string.Empty;

        }

        /// <summary>
        /// Compares the sort entry name ignoring case: "None" and "Ascending" pick their own icons,
        /// and any other name gives the descending icon. No sort metadata gives an empty string.
        /// </summary>
        public string SortingToggleImageLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
        {
            var sortEntry = GetInteractivity(layoutArea, SortKey);
            if (sortEntry == null)
                return string.Empty;
            if (string.Compare(sortEntry.Name, "None", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return SortingNoneImage;
            }
            if (string.Compare(sortEntry.Name, "Ascending", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return SortingAscImage;
            }
            return SortingDescImage;
        }

        public string SortingToggleLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
        {
            return string.Empty;
        }

        /// <summary>
        /// Any state name other than "Collapsed", compared ignoring case, shows the expanded icon.
        /// </summary>
        public string VisibilityToggleImageLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
        {
            var toggleEntry = GetInteractivity(layoutArea, ToggleKey);
            if (toggleEntry == null)
                return string.Empty;

            return string.Compare(
                toggleEntry.Name,
                CollapsedStateName,
                true,
                CultureInfo.InvariantCulture) != 0
                ? ExpandedImage
                : CollapsedImage;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Looks up the area's ".Interactivity" sub-dictionary and then the entry under actionKey.
        /// A missing dictionary at either level yields null.
        /// </summary>
        private IMetadataDictionaryEntry GetInteractivity(ILayoutArea layoutArea, string actionKey)
        {
            if (layoutArea?.MetadataDictionary == null)
                return null;
            var interactiveStates = layoutArea.MetadataDictionary[InteractivityKey] as IMetadataDictionary;
            return interactiveStates?[actionKey];
        }

        private string CollapsedImage
            =>
                _collapsedImage ??
                (_collapsedImage = GetBase64EncodedImage(SR.ImageToggleCollapsed));

        private string ExpandedImage
            => _expandedImage ?? (_expandedImage = GetBase64EncodedImage(SR.ImageToggleExpanded));

        private string SortingAscImage
            => _sortingAscImage ?? (_sortingAscImage = GetBase64EncodedImage(SR.ImageSortingAsc));

        private string SortingDescImage
            => _sortingDescImage ?? (_sortingDescImage = GetBase64EncodedImage(SR.ImageSortingDesc));

        private string SortingNoneImage
            => _sortingNoneImage ?? (_sortingNoneImage = GetBase64EncodedImage(SR.ImageSortingNone));

        /// <summary>
        /// Each value is formatted with invariant culture and URI-escaped. An
        /// IEnumerable&lt;object&gt; gives one string per element and anything else a one-element
        /// array; a string is not IEnumerable&lt;object&gt;, so it stays a single value.
        /// </summary>
        private IEnumerable<string> ConvertParameterValue(object value)
        {
            Func<object, string> toInvariantString = (val) => Convert.ToString(val, CultureInfo.InvariantCulture);
            IEnumerable<object> valArray;
            if ((valArray = value as IEnumerable<object>) != null)
            {
                return valArray.Select(x => Uri.EscapeDataString(toInvariantString(x))).ToArray();
            }
            return new[] { Uri.EscapeDataString(toInvariantString(value)) };
        }

        /// <summary>
        /// int.MaxValue minus int.MinValue is 4294967295, computed in long, so subtracting any int
        /// hash gives a value from 2147483648 to 6442450943. For example, a hash of 0 yields
        /// "4294967295".
        /// </summary>
        private static string GetHashId(string idString)
        {
            return (int.MaxValue - (long) int.MinValue - idString.GetHashCode()).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Saves the bitmap as PNG into memory, base64-encodes the bytes and prepends the data-URI
        /// prefix, so the string can be used directly as an img src.
        /// </summary>
        private static string GetBase64EncodedImage(Bitmap image)
        {
            string encodedImage;
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                encodedImage = Convert.ToBase64String(stream.ToArray());
            }
            if (!encodedImage.StartsWith(base64ImagePrefix))
                encodedImage = base64ImagePrefix + encodedImage;
            return encodedImage;
        }

        #endregion
    }
}
