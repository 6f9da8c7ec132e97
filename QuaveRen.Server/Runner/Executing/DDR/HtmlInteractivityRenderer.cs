/*
** HtmlInteractivityRenderer class 
** Provides methods for rendering whole interactive areas.
** Inherited from IInteractivityRenderer.
*/

using System;
using System.Globalization;
using System.Web.Script.Serialization;
using GrapeCity.QuaveRen.Export.Html.Page;
using GrapeCity.QuaveRen.Export.Html.Page.Tools;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using GrapeCity.QuaveRen.Extensibility.Layout;
using static System.String;



namespace QuaveRen.Server.Runner.Executing.DDR
{
    /// <summary>
    /// Writes HTML for interactive report regions. Visibility-toggle and sort icons go inside spans
    /// that carry JSON action data, and hyperlinks, bookmarks and drillthroughs become anchors.
    /// Link and image URLs come from context.LinkProvider, and all markup goes to
    /// context.BodyWriter.
    /// </summary>
    internal sealed class HtmlInteractivityRenderer : IInteractivityRenderer
    {

        internal const string WebViewerControlClientId = "WebViewerControlClientId";
        /// <summary>
        /// CSS class names written onto generated elements. Toggle spans and sort spans both get
        /// ToggleClassName and both carry ToggleActionName as their action, so a client tells them
        /// apart only by the data key.
        /// </summary>
        private const string ToggleClassName = "ars-toggle";
        private const string ToggleActionName = "toggle";
        private const string DrillThroughClassName = "ars-drillthrough";
        private const string HyperlinkClassName = "ars-hyperlink";
        private const string BookmarkClassName = "ars-bookmark";

        /// <summary>
        /// Inline styles for action spans: toggle icons are pinned to the area's top-left corner,
        /// and sort icons to its right edge.
        /// </summary>
        private const string ToggleAdjustedStyle = "position:absolute;top:0px;left:0px;cursor:pointer";
        private const string SortAdjustedStyle = "right:0px;cursor:pointer";

        /// <summary>
        /// Renders nothing unless the owner of the area's content range is an IToggleController
        /// with IsToggle set and a non-empty ActionKey.
        /// </summary>
        public void RenderToggleItem(ILayoutArea layoutArea,
            IHtmlRenderingExtensionContext context)
        {
            var actionUrl = GetToggleActionData(layoutArea);
            if (IsNullOrEmpty(actionUrl)) return;
            RenderActionItem(layoutArea, context, actionUrl, RenderTogleImage, ToggleAdjustedStyle);
        }

        /// <summary>
        /// Renders nothing unless the owner is an ISortingController with CanSort set and a
        /// non-empty ActionKey.
        /// </summary>
        public void RenderSortingItem(ILayoutArea layoutArea,
            IHtmlRenderingExtensionContext context)
        {
            var actionUrl = GetSortingActionData(layoutArea);
            if (IsNullOrEmpty(actionUrl)) return;
            RenderActionItem(layoutArea, context, actionUrl, RenderSortImage, SortAdjustedStyle);
        }


        /// <summary>
        /// When hasBookmark is true, an outer anchor carrying the bookmark id is opened first and
        /// closed after the hyperlink anchor, so the link sits inside it.
        /// </summary>
        public void RenderHyperLink(string text, IReportItem owner, IHtmlRenderingExtensionContext context,
            bool hasBookmark)
        {
            string linkString = context.LinkProvider.Hyperlink(owner.Action, context);
            if (hasBookmark)
            {
                RenderBookmarkBeginTag(context, owner.Bookmark);
            }

            context.BodyWriter.WriteAnchorTagWithData(linkString, HyperlinkClassName,
                () => _writeAnchorText(context, text));

            if (hasBookmark)
            {
                //Closing <a> Anchor Tag.
                context.BodyWriter.RenderEndTag();
            }
        }

        /// <summary>
        /// The text is written without an anchor when the owner has no Action or when the bookmark
        /// lookup gives null. A null BookmarkDictionary also gives null. Otherwise the text becomes
        /// an anchor to the target's page and id.
        /// </summary>
        public void RenderBookmarkLink(string text, IReportItem owner, IHtmlRenderingExtensionContext context, bool hasBookmark)
        {
            var bodyWriter = context.BodyWriter;
            if (hasBookmark)
            {
                RenderBookmarkBeginTag(context, owner.Bookmark);
            }
            var entry = owner.Action != null ? context.BookmarkDictionary?[owner.Action.BookmarkLink] : null;
            if (entry == null)
            {
                bodyWriter.Write(text);
            }
            else
            {
                bodyWriter.WriteAnchorTagWithData(context.LinkProvider.BookmarkLink(entry, context), BookmarkClassName, () => _writeAnchorText(context, text));
            }
            if (hasBookmark)
            {
                //Closing <a> Anchor Tag.
                bodyWriter.RenderEndTag();
            }
        }

        /// <summary>
        /// An empty drillthrough link writes plain text, and in that branch no bookmark anchor is
        /// opened even when hasBookmark is true. The link is empty when there is no action, no
        /// drillthrough or no report name.
        /// </summary>
        public void RenderDrillthroughLink(string text, IReportItem owner, IHtmlRenderingExtensionContext context, bool hasBookmark)
        {
            string linkString = context.LinkProvider.DrillthroughLink(owner.Action, context);
            if (!string.IsNullOrEmpty(linkString))
            {
                var bodyWriter = context.BodyWriter;
                if (hasBookmark)
                {
                    RenderBookmarkBeginTag(context, owner.Bookmark);
                }

                context.BodyWriter.WriteAnchorTag(linkString, string.Empty, DrillThroughClassName,
                    () => _writeAnchorText(context, text));

                if (hasBookmark)
                {
                    //Closing <a> Anchor Tag.
                    bodyWriter.RenderEndTag();
                }
            }
            else
            {
                context.BodyWriter.Write(text);
            }
        }

        /// <summary>
        /// Empty data writes nothing. Drillthrough data becomes href and class attributes on the
        /// pending tag, and every other action type goes through WriteDataAttributes with its class
        /// name.
        /// </summary>
        public void RenderData(IHtmlRenderingExtensionContext context, string data,
            ActionType actionType)
        {
            if (string.IsNullOrEmpty(data))
                return;
            if (actionType == ActionType.DrillThrough)
            {
                context.BodyWriter.AddAttribute("href", data);
                context.BodyWriter.AddAttribute("class", GetClassName(actionType));
                return;
            }

            context.BodyWriter.WriteDataAttributes(data, GetClassName(actionType));
        }

        /// <summary>
        /// The image is wrapped in an anchor only for Bookmark, Hyperlink and DrillThrough actions
        /// with a non-empty link, and the switch writes nothing for any other ActionType. A missing
        /// link or action renders the bare image.
        /// </summary>
        public void RenderImageLink(string link, IReportItem owner, IHtmlRenderingExtensionContext context,
            bool hasBookmark, XhtmlTextWriter.WriteLinkEntry imageRenderingFunc)
        {
            if (hasBookmark)
            {
                RenderBookmarkBeginTag(context, owner.Bookmark);
            }
            if (!string.IsNullOrEmpty(link) && owner.Action != null)
            {
                string className = GetClassName(owner.Action.ActionType);
                switch (owner.Action.ActionType)
                {
                    case ActionType.Bookmark:
                        var entry = context.BookmarkDictionary?[owner.Action?.BookmarkLink];
                        string bm = context.LinkProvider.BookmarkLink(entry, context);
                        // Falls back to the raw link when the provider returns an empty string, as
                        // it does when the dictionary lookup found no entry.
                        context.BodyWriter.WriteAnchorTagWithData(IsNullOrEmpty(bm) ? link : bm, className,
                            imageRenderingFunc);
                        break;
                    case ActionType.Hyperlink:
                        context.BodyWriter.WriteAnchorTagWithData(link, className, imageRenderingFunc);
                        break;

                    case ActionType.DrillThrough:
                        context.BodyWriter.WriteAnchorTag(link, string.Empty, className, imageRenderingFunc);
                        break;
                }
            }
            else
            {
                imageRenderingFunc();
            }
            if (hasBookmark)
            {
                //Closing <a> Anchor Tag.
                context.BodyWriter.RenderEndTag();
            }
        }

        public void RenderTocLink(IHtmlRenderingExtensionContext context, string link,
            string className, XhtmlTextWriter.WriteLinkEntry action)
        {
            // The bookmark class is always appended, so a className of "toc" yields "toc
            // ars-bookmark".
            context.BodyWriter.WriteAnchorTagWithData(link, className + " " + BookmarkClassName, action);
        }


        /// <summary>
        /// Opens an anchor whose id is the provider's BookmarkLinkTarget for the bookmark name.
        /// Every caller must close it later with RenderEndTag.
        /// </summary>
        private static void RenderBookmarkBeginTag(IHtmlRenderingExtensionContext context, string bookmark)
        {
            var bodyWriter = context.BodyWriter;
            bodyWriter.RenderBeginTag("a");
            var targetName = context.LinkProvider.BookmarkLinkTarget(bookmark, context);
            bodyWriter.AddAttribute("id", targetName);
        }

        /// <summary>
        /// Converts a twip measurement into the given Length unit and formats it with invariant
        /// culture, so the decimal separator is always a dot.
        /// </summary>
        private static string GetTranslatedLength(float length, int units)
        {
            // ReSharper disable once ArrangeRedundantParentheses
            return (GrapeCity.QuaveRen.Extensibility.Definition.Components.Length.FromTwips(length, (GrapeCity.QuaveRen.Extensibility.Definition.Components.Length.Unit)(units)))
                .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Emits a span with class ars-toggle and a data attribute holding the serialized object,
        /// followed by the icon from renderImage. For actionUrl "k1" the attribute is
        /// {"action":"toggle","data":"k1"}. The style attribute is added only when AdjustedStyle is
        /// non-empty.
        /// </summary>
        private static void RenderActionItem(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context, string actionUrl, Action<ILayoutArea, IHtmlRenderingExtensionContext> renderImage, string AdjustedStyle = null)
        {

            context.BodyWriter.RenderBeginTag("span");
            context.BodyWriter.AddAttribute("class", ToggleClassName);
            var data = BuildActionData(ToggleActionName, actionUrl, context);
            context.BodyWriter.AddAttribute("data", new JavaScriptSerializer().Serialize(data));
            if (!IsNullOrEmpty(AdjustedStyle))
                context.BodyWriter.AddAttribute("style", AdjustedStyle);

            renderImage(layoutArea, context);
            context.BodyWriter.RenderEndTag();
        }

        private static void RenderTogleImage(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
        {
            string toggleLink = context.LinkProvider.VisibilityToggleImageLink(layoutArea, context);
            RenderInteractiveAreaImage(context, toggleLink);
        }

        private static void RenderSortImage(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context)
        {
            string sortLink = context.LinkProvider.SortingToggleImageLink(layoutArea, context);
            RenderInteractiveAreaImage(context, sortLink);
        }


        /// <summary>
        /// Writes an img whose padding of 3 is passed to GetTranslatedLength as twips with the
        /// Point unit.
        /// </summary>
        private static void RenderInteractiveAreaImage(IHtmlRenderingExtensionContext context,
            string toggleImageUrl)
        {
            context.BodyWriter.RenderBeginTag("img");
            context.BodyWriter.AddAttribute("src", toggleImageUrl);
            context.BodyWriter.AddStyleAttribute("padding",
                GetTranslatedLength(3, (int)GrapeCity.QuaveRen.Extensibility.Definition.Components.Length.Unit.Point));
            context.BodyWriter.RenderEndTag();
        }

        /// <summary>
        /// A null result means the area is not an active toggle, and RenderToggleItem then skips
        /// the area.
        /// </summary>
        private static string GetToggleActionData(ILayoutArea layoutArea)
        {
            var reportItem = layoutArea.ContentRange.Owner as IToggleController;
            if (reportItem == null || !reportItem.IsToggle)
                return null;
            return reportItem.ActionKey;
        }

        private static string GetSortingActionData(ILayoutArea layoutArea)
        {
            var reportItem = layoutArea.ContentRange.Owner as GrapeCity.QuaveRen.ReportsCore.Rendering.Interactivity.ISortingController;
            if (reportItem == null || !reportItem.CanSort)
                return null;
            return reportItem.ActionKey;
        }


        /// <summary>
        /// context is not used; the anonymous type's property names become the JSON keys "action"
        /// and "data".
        /// </summary>
        private static object BuildActionData(string actionName, string actionData, IHtmlRenderingExtensionContext context)
        {
            return new { action = actionName, data = actionData };
        }

        /// <summary>
        /// Any action type not listed maps to an empty class name.
        /// </summary>
        private static string GetClassName(ActionType actionType)
        {
            switch (actionType)
            {
                case ActionType.Bookmark:
                    return BookmarkClassName;
                case ActionType.Hyperlink:
                    return HyperlinkClassName;
                case ActionType.DrillThrough:
                    return DrillThroughClassName;
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Empty text gets a block style that fills the anchor, so an empty link still has a
        /// clickable area.
        /// </summary>
        private readonly Action<IHtmlRenderingExtensionContext, string> _writeAnchorText = (context, text) =>
        {
            if (IsNullOrEmpty(text))
            {
                context.BodyWriter.AddAttribute("style", "width: 100%; height: 100%; display: block;");
            }

            context.BodyWriter.Write(text);
        };
    }
}
