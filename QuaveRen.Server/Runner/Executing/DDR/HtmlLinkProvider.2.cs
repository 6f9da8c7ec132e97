/*
 * Produces link strings and image sources for the HTML renderer: bookmark URLs and target ids,
 * drillthrough URLs with escaped parameters, and toggle and sort icons as PNG data URIs. The icon
 * state is read from the layout area's metadata, in the ".Interactivity" map under ".toggle" or
 * ".sorting". Each icon is encoded on first use and cached in a field of this instance. Document
 * map, visibility toggle, find and sorting toggle links are always empty strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GrapeCity.QuaveRen.Export.Html.Page;
using GrapeCity.QuaveRen.Extensibility.Layout;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using QuaveRen.Server.Runner.Resources;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	// ReSharper disable once InconsistentNaming
	internal sealed class HtmlLinkProvider : ILinkProvider
	{
		private static readonly string base64ImagePrefix = "data:image/png;base64, ";
		private const string ToggleKey = ".toggle";
		private const string SortKey = ".sorting";
		private const string InteractivityKey = ".Interactivity";
		private const string CollapsedStateName = "Collapsed";
		private string _collapsedImage;
		private string _expandedImage;
		private string _sortingAscImage;
		private string _sortingDescImage;
		private string _sortingNoneImage;

		/// <summary>
		/// For page 3 and an ID that hashes to h, this returns "PageNumber=3,Target=h". The target
		/// equals what BookmarkLinkTarget produces for the same name. A null entry or context
		/// yields an empty string.
		/// </summary>
		public string BookmarkLink(IMetadataDictionaryEntry entry, IHtmlRenderingExtensionContext context)
		{
			if (entry == null || context == null)
			{
				return string.Empty;
			}
			var pageNumber = entry.LayoutArea.Page.PageNumber.ToString(CultureInfo.InvariantCulture);

			return string.Format("PageNumber={0},Target={1}", pageNumber, BookmarkLinkTarget(entry.ID, context));
		}

		public string BookmarkLinkTarget(string targetName, IHtmlRenderingExtensionContext context)
		{
			return GetHashId(targetName);
		}

		public string DocumentMapLink(IMetadataDictionaryEntry dictionaryEntry, IHtmlRenderingExtensionContext context)
		{
			return string.Empty;
		}

		public string DocumentMapTarget(string targetName, IHtmlRenderingExtensionContext context)
		{
			return string.Empty;
		}

		/// <summary>
		/// A report name without a schema is first turned into a Store resource link, and its
		/// resolved Id is used. Parameters marked Omit are dropped. The rest are appended as
		/// name=value pairs separated by ';', with multiple values joined by ','. If no parameters
		/// remain, the Parameters part is left out entirely.
		/// </summary>
		public string DrillthroughLink(IAction action, IHtmlRenderingExtensionContext context)
		{
			if (action == null || action.Drillthrough == null || string.IsNullOrEmpty(action.Drillthrough.ReportName))
			{
				return string.Empty;
			}

			var reportName = action.Drillthrough.ReportName;
			if (!ResourceLink.HasSchema(reportName))
			{
				var link = ResourceLink.Create(ResourceLinkType.Store, reportName);
				reportName = link.ToString();
			}

			var reportId = ResourceLink.Resolve(reportName).Id;
			var builder = new StringBuilder(string.Format("./?ReportId={0}", reportId));
			var parameters = action.Drillthrough.Parameters.Where(p => !p.Omit).ToList();
			if (parameters.Count > 0)
			{
				builder.Append("&Parameters=");
				var convertedParameters = new List<string>();
				foreach (var parameter in parameters)
				{
					convertedParameters.Add(new[]{
						Uri.EscapeDataString(parameter.Name),
						ConvertParameterValue(parameter.Value).JoinEscaped(',')
					}.JoinEscaped('='));
				}
				builder.Append(convertedParameters.JoinEscaped(';'));
			}
			return builder.ToString();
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
			if (action == null)
			{
				return string.Empty;
			}
			// The hyperlink is returned unchanged, with no escaping.
			return action.HyperLink;
		}

		public string SortingToggleImageLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
		{
			var entry = GetInteractivity(layoutArea, SortKey);
			if (entry == null)
			{
				return string.Empty;
			}

			// The names are compared case-insensitively. Any name other than "None" or "Ascending"
			// gives the descending image.
			if (string.Compare(entry.Name, "None", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return SortingNoneImage;
			}
			if (string.Compare(entry.Name, "Ascending", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return SortingAscImage;
			}
			return SortingDescImage;
		}

		public string SortingToggleLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
		{
			return string.Empty;
		}

		public string VisibilityToggleImageLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
		{
			var entry = GetInteractivity(layoutArea, ToggleKey);
			if (entry == null)
			{
				return string.Empty;
			}
			// Only a name equal to "Collapsed", ignoring case, gives the collapsed image; every
			// other state name gives the expanded one.
			var imageLink = string.Compare(entry.Name, CollapsedStateName, true, CultureInfo.InvariantCulture) == 0 ? CollapsedImage : ExpandedImage;
			return imageLink;
		}

		#region Private methods

		/// <summary>
		/// A two-level lookup, first for the ".Interactivity" map and then for the given key. It
		/// returns null when the area, its dictionary, or the nested map is missing.
		/// </summary>
		private IMetadataDictionaryEntry GetInteractivity(ILayoutArea layoutArea, string actionKey)
		{
			if (layoutArea == null || layoutArea.MetadataDictionary == null)
			{
				return null;
			}
			var interactivityMap = layoutArea.MetadataDictionary[InteractivityKey] as IMetadataDictionary;
			if (interactivityMap == null)
			{
				return null;
			}
			return interactivityMap[actionKey];
		}

		private string CollapsedImage
		{
			// Uses a null-coalescing assignment, so the bitmap is encoded once per provider
			// instance and reused after that.
			get { return _collapsedImage = _collapsedImage ?? GetBase64EncodedImage(SR.ImageToggleCollapsed); }
		}

		private string ExpandedImage
		{
			get { return _expandedImage = _expandedImage ?? GetBase64EncodedImage(SR.ImageToggleExpanded); }
		}

		private string SortingAscImage
		{
			get { return _sortingAscImage = _sortingAscImage ?? GetBase64EncodedImage(SR.ImageSortingAsc); }
		}

		private string SortingDescImage
		{
			get { return _sortingDescImage = _sortingDescImage ?? GetBase64EncodedImage(SR.ImageSortingDesc); }
		}

		private string SortingNoneImage
		{
			get { return _sortingNoneImage = _sortingNoneImage ?? GetBase64EncodedImage(SR.ImageSortingNone); }
		}

		/// <summary>
		/// A value that is an IEnumerable&lt;object&gt; produces one escaped string per element.
		/// Anything else, including a string (which is a sequence of chars, not objects), produces
		/// one element. For example, 1.5 gives "1.5" in any server culture.
		/// </summary>
		private IEnumerable<string> ConvertParameterValue(object value)
		{
			Func<object, string> toInvariantString = val => Convert.ToString(val, CultureInfo.InvariantCulture);
			var multi = value as IEnumerable<object>;
			if (multi != null)
			{
				return multi.Select(x => Uri.EscapeDataString(toInvariantString(x))).ToArray();
			}
			else
			{
				return new[] { Uri.EscapeDataString(toInvariantString(value)) };
			}
		}

		#endregion Private methods

		#region Static methods
		
		private static string GetHashId(string idString)
		{
			//Keeps the same hashing algorithm, but maps the result onto the unsigned 32 bit range
			return (UInt32.MaxValue - idString.GetHashCode()).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Saves the bitmap as PNG to memory, Base64-encodes the bytes, and prepends the data-URI
		/// prefix.
		/// </summary>
		private static string GetBase64EncodedImage(Bitmap image)
		{
			string encodedData;
			using (var ms = new MemoryStream())
			{
				image.Save(ms, ImageFormat.Png);

				encodedData = Convert.ToBase64String(ms.ToArray());
			}
			if (!encodedData.StartsWith(base64ImagePrefix))
			{
				encodedData = base64ImagePrefix + encodedData;
			}
			return encodedData;
		}

		#endregion Static methods
	}
}
