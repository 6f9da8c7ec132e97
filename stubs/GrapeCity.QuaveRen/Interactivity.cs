// Stand-in for the report engine (not the engine): the contracts of interactive HTML (links,
// toggles, sorting, bookmarks) that the report server implements. This stand-in has no layout,
// so its own renderers never call them.
using System.Collections.Generic;
using System.IO;
using System.Net;
using GrapeCity.QuaveRen.Export.Html.Page.Tools;
using GrapeCity.QuaveRen.Extensibility.Layout;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;

namespace GrapeCity.QuaveRen.Extensibility.Layout
{
    public interface IMetadataDictionaryEntry
    {
        string Name { get; }
        string ID { get; }
        ILayoutArea LayoutArea { get; }
    }

    public interface IMetadataDictionary : IMetadataDictionaryEntry, IEnumerable<IMetadataDictionaryEntry>
    {
        IMetadataDictionaryEntry this[string key] { get; }
    }
}

namespace GrapeCity.QuaveRen.Extensibility.Rendering.Components
{
    public enum ActionType
    {
        None,
        Hyperlink,
        Bookmark,
        DrillThrough
    }

    public interface ILayoutTree : IMetadataDictionary
    {
        IMetadataDictionary MetadataDictionary { get; }
    }

    public interface ILayoutPage
    {
        int PageNumber { get; }
    }

    public interface IContentRange
    {
        object Owner { get; }
    }

    public interface ILayoutArea
    {
        float Left { get; }
        float Top { get; }
        float Width { get; }
        float Height { get; }
        ILayoutPage Page { get; }
        IContentRange ContentRange { get; }
        IMetadataDictionary MetadataDictionary { get; }
    }

    public interface IDrillthroughParameter
    {
        string Name { get; }
        object Value { get; }
        bool Omit { get; }
    }

    public interface IDrillthrough
    {
        string ReportName { get; }
        IEnumerable<IDrillthroughParameter> Parameters { get; }
    }

    public interface IAction
    {
        ActionType ActionType { get; }
        string HyperLink { get; }
        string BookmarkLink { get; }
        IDrillthrough Drillthrough { get; }
    }

    public interface IReportItem
    {
        IAction Action { get; }
        string Bookmark { get; }
    }

    public interface IToggleController
    {
        bool IsToggle { get; }
        string ActionKey { get; }
    }
}

namespace GrapeCity.QuaveRen.ReportsCore.Rendering.Interactivity
{
    public interface ISortingController
    {
        bool CanSort { get; }
        string ActionKey { get; }
    }
}

namespace GrapeCity.QuaveRen.Export.Html.Page
{
    public interface IHtmlRenderingExtensionContext
    {
        ILinkProvider LinkProvider { get; }
        XhtmlTextWriter BodyWriter { get; }
        IMetadataDictionary BookmarkDictionary { get; }
    }

    public interface ILinkProvider
    {
        string BookmarkLink(IMetadataDictionaryEntry entry, IHtmlRenderingExtensionContext context);
        string BookmarkLinkTarget(string targetName, IHtmlRenderingExtensionContext context);
        string DocumentMapLink(IMetadataDictionaryEntry dictionaryEntry, IHtmlRenderingExtensionContext context);
        string DocumentMapTarget(string targetName, IHtmlRenderingExtensionContext context);
        string DrillthroughLink(IAction action, IHtmlRenderingExtensionContext context);
        string VisibilityToggleLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context);
        string FindLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context, string searchString);
        string Hyperlink(IAction action, IHtmlRenderingExtensionContext context);
        string SortingToggleImageLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context);
        string SortingToggleLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context);
        string VisibilityToggleImageLink(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context);
    }

    public interface IInteractivityRenderer
    {
        void RenderToggleItem(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context);
        void RenderSortingItem(ILayoutArea layoutArea, IHtmlRenderingExtensionContext context);
        void RenderHyperLink(string text, IReportItem owner, IHtmlRenderingExtensionContext context, bool hasBookmark);
        void RenderBookmarkLink(string text, IReportItem owner, IHtmlRenderingExtensionContext context, bool hasBookmark);
        void RenderDrillthroughLink(string text, IReportItem owner, IHtmlRenderingExtensionContext context, bool hasBookmark);
        void RenderData(IHtmlRenderingExtensionContext context, string data, ActionType actionType);
        void RenderImageLink(string link, IReportItem owner, IHtmlRenderingExtensionContext context, bool hasBookmark,
            XhtmlTextWriter.WriteLinkEntry imageRenderingFunc);
        void RenderTocLink(IHtmlRenderingExtensionContext context, string link, string className, XhtmlTextWriter.WriteLinkEntry action);
    }
}

namespace GrapeCity.QuaveRen.Export.Html.Page.Tools
{
    /// <summary>
    /// Writes XHTML; attributes added after RenderBeginTag belong to that tag until content,
    /// another tag or its end tag is written.
    /// </summary>
    public sealed class XhtmlTextWriter
    {
        public delegate void WriteLinkEntry();

        private readonly TextWriter _writer;
        private readonly Stack<string> _open = new Stack<string>();
        private string _pendingTag;
        private readonly List<KeyValuePair<string, string>> _attributes = new List<KeyValuePair<string, string>>();
        private readonly List<string> _styles = new List<string>();

        public XhtmlTextWriter(TextWriter writer)
        {
            _writer = writer;
        }

        public void RenderBeginTag(string tag)
        {
            FlushStartTag();
            _pendingTag = tag;
            _open.Push(tag);
        }

        public void AddAttribute(string name, string value) => _attributes.Add(new KeyValuePair<string, string>(name, value));

        public void AddStyleAttribute(string name, string value) => _styles.Add(name + ":" + value);

        public void Write(string text)
        {
            FlushStartTag();
            _writer.Write(WebUtility.HtmlEncode(text ?? string.Empty));
        }

        public void RenderEndTag()
        {
            FlushStartTag();
            _writer.Write("</" + _open.Pop() + ">");
        }

        public void WriteAnchorTag(string href, string target, string className, WriteLinkEntry content)
        {
            RenderBeginTag("a");
            AddAttribute("href", href);
            if (!string.IsNullOrEmpty(target))
                AddAttribute("target", target);
            AddAttribute("class", className);
            content?.Invoke();
            RenderEndTag();
        }

        public void WriteAnchorTagWithData(string data, string className, WriteLinkEntry content)
        {
            RenderBeginTag("a");
            WriteDataAttributes(data, className);
            content?.Invoke();
            RenderEndTag();
        }

        public void WriteDataAttributes(string data, string className)
        {
            AddAttribute("data", data);
            AddAttribute("class", className);
        }

        private void FlushStartTag()
        {
            if (_pendingTag == null)
                return;
            _writer.Write("<" + _pendingTag);
            foreach (var attribute in _attributes)
                _writer.Write(" " + attribute.Key + "=\"" + WebUtility.HtmlEncode(attribute.Value ?? string.Empty) + "\"");
            if (_styles.Count > 0)
                _writer.Write(" style=\"" + WebUtility.HtmlEncode(string.Join(";", _styles)) + "\"");
            _writer.Write(">");
            _pendingTag = null;
            _attributes.Clear();
            _styles.Clear();
        }
    }
}
