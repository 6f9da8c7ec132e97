/*
 * Writes the interactive parts of a report's HTML page: toggle and sort icons wrapped in spans
 * that carry JSON action data, anchors for hyperlinks, bookmarks and drillthroughs, and anchors
 * that act as bookmark targets. URLs and image sources come from context.LinkProvider, and all
 * markup goes to context.BodyWriter. When hasBookmark is true, the public link methods open a
 * target anchor with RenderBookmarkBeginTag before the content and close it with RenderEndTag
 * after, so the open and close calls must stay paired.
 */
using System;
using System.Globalization;
using System.Web.Script.Serialization;
using GrapeCity.QuaveRen.Export.Html.Page;
using GrapeCity.QuaveRen.Export.Html.Page.Tools;
using GrapeCity.QuaveRen.Extensibility.Definition.Components;
using GrapeCity.QuaveRen.Extensibility.Layout;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using GrapeCity.QuaveRen.ReportsCore.Rendering.Interactivity;

namespace QuaveRen.Server.Runner.Executing.DDR
{
	// ReSharper disable once InconsistentNaming
	internal sealed class HtmlInteractivityRenderer : IInteractivityRenderer
	{
		internal const string WebViewerControlClientId = "WebViewerControlClientId";
		private const string ToggleClassName = "ars-toggle";
		private const string ToggleActionName = "toggle";
		private const string DrillThroughClassName = "ars-drillthrough";
		private const string HyperlinkClassName = "ars-hyperlink";
		private const string BookmarkClassName = "ars-bookmark";
		private const string ToggleAdjustedStyle = "position:absolute;top:0px;left:0px;cursor:pointer";
		private const string SortAdjustedStyle = "right:0px;cursor:pointer";

		/// <summary>
		/// Writes link text inside an anchor. Empty or null text gets a style that makes the anchor
		/// a block filling its container, so it still covers the item's area.
		/// </summary>
		private readonly Action<IHtmlRenderingExtensionContext, string> _writeAnchorText = (context, text) =>
		{
			if (string.IsNullOrEmpty(text))
			{
				// add layout attributes to fix the problem with empty anchor tag
				context.BodyWriter.AddAttribute("style", "width: 100%; height: 100%; display: block;");
			}
			context.BodyWriter.Write(text);
		};

		/// <summary>
		/// Writes nothing unless the area's owner is an active toggle controller. Otherwise it
		/// writes a toggle span pinned to the top-left corner.
		/// </summary>
		public void RenderToggleItem(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
		{
			var toggleActionUrl = GetToggleActionData(layoutArea);
			if (string.IsNullOrEmpty(toggleActionUrl))
			{
				return;
			}
			RenderActionItem(layoutArea, context, toggleActionUrl, RenderTogleImage, ToggleAdjustedStyle);
		}

		/// <summary>
		/// Same pattern as RenderToggleItem, but for sortable owners, with the icon kept at the
		/// right edge.
		/// </summary>
		public void RenderSortingItem(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
		{
			var sortingActionUrl = GetSortingActionData(layoutArea);
			if (string.IsNullOrEmpty(sortingActionUrl))
			{
				return;
			}
			RenderActionItem(layoutArea, context, sortingActionUrl, RenderSortImage, SortAdjustedStyle);
		}

		/// <summary>
		/// The URL is action.HyperLink as returned by the link provider, or empty when the owner
		/// has no action.
		/// </summary>
		public void RenderHyperLink(string text, IReportItem owner, IHtmlRenderingExtensionContext context, bool hasBookmark)
		{
			var actionUrl = context.LinkProvider.Hyperlink(owner.Action, context);
			if (hasBookmark)
			{
				RenderBookmarkBeginTag(context, owner.Bookmark);
			}
			context.BodyWriter.WriteAnchorTagWithData(actionUrl, HyperlinkClassName, () => _writeAnchorText(context, text));
			if (hasBookmark)
			{
				context.BodyWriter.RenderEndTag();
			}
		}

		/// <summary>
		/// Falls back to plain text when there is no bookmark dictionary, the owner has no action,
		/// or the lookup yields no entry.
		/// </summary>
		public void RenderBookmarkLink(string text, IReportItem owner, IHtmlRenderingExtensionContext context, bool hasBookmark)
		{
			if (hasBookmark)
			{
				RenderBookmarkBeginTag(context, owner.Bookmark);
			}
			var entry = context.BookmarkDictionary != null && owner.Action != null ? context.BookmarkDictionary[owner.Action.BookmarkLink] : null;
			if (entry == null)
			{
				context.BodyWriter.Write(text);
			}
			else
			{
				var bookmarkUrl = context.LinkProvider.BookmarkLink(entry, context);
				context.BodyWriter.WriteAnchorTagWithData(bookmarkUrl, BookmarkClassName, () => _writeAnchorText(context, text));
			}
			if (hasBookmark)
			{
				context.BodyWriter.RenderEndTag();
			}
		}

		/// <summary>
		/// If the provider returns an empty URL (no action, no drillthrough, or no report name),
		/// only plain text is written, and the bookmark wrapper is skipped as well.
		/// </summary>
		public void RenderDrillthroughLink(string text, IReportItem owner, IHtmlRenderingExtensionContext context, bool hasBookmark)
		{
			var drillthroughUrl = context.LinkProvider.DrillthroughLink(owner.Action, context);

			if (!string.IsNullOrEmpty(drillthroughUrl))
			{
				if (hasBookmark)
				{
					RenderBookmarkBeginTag(context, owner.Bookmark);
				}
				context.BodyWriter.WriteAnchorTag(drillthroughUrl, string.Empty, DrillThroughClassName, () => _writeAnchorText(context, text));
				if (hasBookmark)
				{
					context.BodyWriter.RenderEndTag();
				}
			}
			else
			{
				context.BodyWriter.Write(text);
			}
		}

		/// <summary>
		/// Adds attributes to the element currently being written and writes nothing for empty
		/// data. Drillthrough data becomes a real href with a class; other types go through
		/// WriteDataAttributes.
		/// </summary>
		public void RenderData(IHtmlRenderingExtensionContext context, string data, ActionType actionType)
		{
			if (string.IsNullOrEmpty(data))
			{
				return;
			}
			if (actionType == ActionType.Drillthrough)
			{
				context.BodyWriter.AddAttribute("href", data);
				context.BodyWriter.AddAttribute("class", GetClassName(actionType));
			}
			else
			{
				context.BodyWriter.WriteDataAttributes(data, GetClassName(actionType));
			}
		}

		/// <summary>
		/// The image callback is drawn bare when there is no link or no action; otherwise it is
		/// wrapped in an anchor that depends on the action type.
		/// </summary>
		public void RenderImageLink(string link, IReportItem owner, IHtmlRenderingExtensionContext context, bool hasBookmark,
			XhtmlTextWriter.WriteLinkEntry imageRenderingFunc)
		{
			if (hasBookmark)
			{
				RenderBookmarkBeginTag(context, owner.Bookmark);
			}

			if (string.IsNullOrEmpty(link) || owner.Action == null)
			{
				imageRenderingFunc();
			}
			else
			{
				var className = GetClassName(owner.Action.ActionType);
				switch (owner.Action.ActionType)
				{
					case ActionType.BookmarkLink:
						var entry = context.BookmarkDictionary != null && owner.Action != null ? context.BookmarkDictionary[owner.Action.BookmarkLink] : null;
						var bookmarkUrl = context.LinkProvider.BookmarkLink(entry, context);
						// If BookmarkLink returns empty, for example because no entry was found,
						// the caller's link is used instead.
						context.BodyWriter.WriteAnchorTagWithData(string.IsNullOrEmpty(bookmarkUrl) ? link : bookmarkUrl, className, imageRenderingFunc);
						break;
					case ActionType.Hyperlink:
						context.BodyWriter.WriteAnchorTagWithData(link, className, imageRenderingFunc);
						break;
					case ActionType.Drillthrough:
						context.BodyWriter.WriteAnchorTag(link, string.Empty, className, imageRenderingFunc);
						break;
				}
			}

			if (hasBookmark)
			{
				context.BodyWriter.RenderEndTag();
			}
		}

		/// <summary>
		/// Adds the bookmark class to the caller's class; for example, "toc" becomes "toc
		/// ars-bookmark".
		/// </summary>
		public void RenderTocLink(IHtmlRenderingExtensionContext context, string link, string className, XhtmlTextWriter.WriteLinkEntry action)
		{
			context.BodyWriter.WriteAnchorTagWithData(link, className + " " + BookmarkClassName, action);
		}

		#region Private methods
		
		/// <summary>
		/// Opens an anchor whose id is the hashed bookmark name. The caller writes the content and
		/// must close the anchor with RenderEndTag.
		/// </summary>
		private static void RenderBookmarkBeginTag(IHtmlRenderingExtensionContext context, string bookmark)
		{
			context.BodyWriter.RenderBeginTag("a");
			var bookmarkTarget = context.LinkProvider.BookmarkLinkTarget(bookmark, context);
			context.BodyWriter.AddAttribute("id", bookmarkTarget);
		}

		/// <summary>
		/// Passes the value and unit to Length.FromTwips and formats the result with the invariant
		/// culture, so the decimal separator is always a dot.
		/// </summary>
		private static string GetTranslatedLength(float length, Length.Unit units)
		{
			return Length.FromTwips(length, units).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Shared by toggle and sort items. Both use the ars-toggle class and the action name
		/// "toggle", so the data attribute looks like {"ActionName":"toggle","ActionData":"key"},
		/// with the controller's key. The image is written inside the span before it closes.
		/// </summary>
		private static void RenderActionItem(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context, string actionUrl,
			Action<ILayoutArea, IHtmlRenderingExtensionContext> renderImage, string AdjustedStyle = null)
		{
			context.BodyWriter.RenderBeginTag("span");
			context.BodyWriter.AddAttribute("class", ToggleClassName);
			var data = BuildActionData(ToggleActionName, actionUrl, context);
			var serializer = new JavaScriptSerializer();
			context.BodyWriter.AddAttribute("data", serializer.Serialize(data));
			// The style attribute is left out when no style is given.
			if (!string.IsNullOrEmpty(AdjustedStyle))
			{
				context.BodyWriter.AddAttribute("style", AdjustedStyle);
			}

			renderImage(layoutArea, context);
			context.BodyWriter.RenderEndTag();
		}

		private static void RenderTogleImage(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
		{
			var toggleImageUrl = context.LinkProvider.VisibilityToggleImageLink(layoutArea, context);
			RenderInteractiveAreaImage(context, toggleImageUrl);
		}

		private static void RenderSortImage(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
		{
			var toggleImageUrl = context.LinkProvider.SortingToggleImageLink(layoutArea, context);
			RenderInteractiveAreaImage(context, toggleImageUrl);
		}

		private static void RenderInteractiveAreaImage(IHtmlRenderingExtensionContext context, string toggleImageUrl)
		{
			// An img tag with the given source and padding computed from 3 by GetTranslatedLength.
			context.BodyWriter.RenderBeginTag("img");
			context.BodyWriter.AddAttribute("src", toggleImageUrl);
			context.BodyWriter.AddStyleAttribute("padding", GetTranslatedLength(3f, Length.Unit.Self));
			context.BodyWriter.RenderEndTag();
		}

		/// <summary>
		/// Returns null when the owner is not an IToggleController or IsToggle is false. That null
		/// makes RenderToggleItem write nothing.
		/// </summary>
		private static string GetToggleActionData(ILayoutArea layoutArea)
		{
			var toggleController = layoutArea.ContentRange.Owner as IToggleController;
			if (toggleController == null || !toggleController.IsToggle)
			{
				return null;
			}
			return toggleController.ActionKey;
		}

		/// <summary>
		/// Returns null when the owner is not an ISortingController or CanSort is false.
		/// </summary>
		private static string GetSortingActionData(ILayoutArea layoutArea)
		{
			var sortController = layoutArea.ContentRange.Owner as ISortingController;
			if (sortController == null || !sortController.CanSort)
			{
				return null;
			}
			return sortController.ActionKey;
		}

		private static object BuildActionData(string actionName, string actionData, IHtmlRenderingExtensionContext context)
		{
			// The anonymous type's property names become the JSON keys when JavaScriptSerializer
			// serializes it.
			var data = new
			{
				ActionName = actionName,
				ActionData = actionData
			};
			return data;
		}

		/// <summary>
		/// Maps an action type to its CSS class; any other type gets an empty string.
		/// </summary>
		private static string GetClassName(ActionType actionType)
		{
			switch (actionType)
			{
				case ActionType.BookmarkLink:
					return BookmarkClassName;
				case ActionType.Hyperlink:
					return HyperlinkClassName;
				case ActionType.Drillthrough:
					return DrillThroughClassName;
				default:
					return string.Empty;
			}
		}

		#endregion Private methods
	}

}
