using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using GrapeCity.QuaveRen;
using GrapeCity.QuaveRen.Document;
using GrapeCity.QuaveRen.Document.Section;
using GrapeCity.QuaveRen.Extensibility.Layout;
using GrapeCity.QuaveRen.Extensibility.Rendering.Components;
using GrapeCity.QuaveRen.Extensibility.Rendering.IO;

namespace QuaveRen.Server.Runner.Executing
{
    /// <summary>
    /// Describe utilities to serialize bookmarks to JSON.
    /// </summary>
    internal static class TocSerializer
    {
        #region Constants.
        /// <summary>
        /// Splits a bookmark label into levels, e.g. "Sales\North" becomes node "Sales" with child
        /// "North".
        /// </summary>
        private const char Separator = '\\';
        /// <summary>
        /// Amount of twips per inch.
        /// </summary>
        /// <remarks>
        /// "A twip occupies 1/1440 of an inch, or 1/20 of a printer's point."
        /// @"http://msdn.microsoft.com/en-us/library/system.drawing.graphics.pagetransform.aspx"
        /// </remarks>
        private const double TwipsPerInch = 1440d;
        #endregion

        #region TOC for section document.
        /// <summary>
        /// Creates TOC as JSON string for specified section document.
        /// </summary>
        /// <param name="streamProvider">Provider to create stream to store generated sheet content.</param>
        /// <param name="document">Section document storing rendered report.</param>
        /// <returns>New secondary stream filled with generated TOC fragment.</returns>
        public static StreamInfo CreateJsonStream(StreamProvider streamProvider, SectionDocument document)
        {
            if (streamProvider == null) throw new ArgumentNullException("streamProvider");
            if (document == null) throw new ArgumentNullException("document");
            // Without bookmarks, no stream is created and callers get null.
            if (document.Bookmarks.Count == 0) return null;

            return CreateJsonStream(streamProvider, () => CreateTocJson(document));
        }

        /// <summary>
        /// Extracts TOC from section document bookmarks.
        /// </summary>
        /// <param name="document">Section document representing report.</param>
        /// <returns>TOC report fragment with bookmark names and locations.</returns>
        private static string CreateTocJson(SectionDocument document)
        {
            var tocJson = ExtractBookmarks(document);
            // Raises the serializer's default length limit so large tables of contents still
            // serialize.
            var serializer = new JavaScriptSerializer {MaxJsonLength = int.MaxValue};
            return serializer.Serialize(tocJson);
        }

        /// <summary>
        /// Extracts bookmarks from document.
        /// </summary>
        /// <param name="document">Section document to extract bookmarks.</param>
        /// <returns>Object representing TOC for particular document.</returns>
        private static object ExtractBookmarks(this SectionDocument document)
        {
            if (document == null) return null;

            var root = new JsonTocTreeNode();
            foreach (Bookmark bmk in document.Bookmarks)
            {
                // Bookmark page numbers are 1-based, while TOC pages are 0-based.
                ProcessBookmarks(document, root, bmk.Label, bmk.Offset, bmk.PageNumber - 1);
            }
            return new
                {
                    name = document.Name,
                    kids = root.kids
                };
        }

        private static void ProcessBookmarks(SectionDocument document, JsonTocTreeNode rootNode, string label, float offset, int pageIndex)
        {
            if (string.IsNullOrEmpty(label)) return;

            string name;
            string subLabel = null;
            var index = label.IndexOf(Separator);
            if (index == -1)
            {
                name = label;
            }
            else
            {
                name = label.Substring(0, index);
                subLabel = label.Substring(index + 1);
            }

            // Labels that share a prefix reuse its node, so that node's page and bounds come from
            // the first bookmark that created it.
            var node = rootNode.Get(name);
            if (node == null)
            {
                int x = 0, y = 0, width = 0, height = 0;
                // A page index outside the document leaves position and size at zero.
                if (pageIndex >= 0 && pageIndex < document.Pages.Count)
                {
                    var page = document.Pages[pageIndex];
                    // The area runs from the bookmark offset to the page bottom across the full
                    // page width, with fractions truncated. E.g. offset 2.7 on a page 11 high
                    // gives y 2 and height 8.
                    y = (int)offset;
                    width = (int)page.Width;
                    height = (int)(page.Height - offset);
                }

                var branch = new JsonTocTreeNode
                {
                    name = name,
                    page = pageIndex,
                    location = new { x, y },
                    size = new { width, height }
                };
                rootNode.Add(branch);
                node = branch;
            }
            // Recurses with the rest of the label. It stops once no separator is left and subLabel
            // is null.
            ProcessBookmarks(document, node, subLabel, offset, pageIndex);
        }

        private class JsonTocTreeNode
        {
            public string name;
            public int page;
            public object location;
            public object size;

            /// <summary>
            /// Children are kept in insertion order and keyed by name, so sibling names stay
            /// unique.
            /// </summary>
            private readonly OrderedDictionary _childs = new OrderedDictionary();

            public JsonTocTreeNode[] kids
            {
                get { return _childs.Values.Cast<JsonTocTreeNode>().ToArray(); }
            }

            /// <summary>
            /// JavaScriptSerializer emits public fields and properties, so kids and isLeaf appear
            /// in the JSON.
            /// </summary>
            public bool isLeaf { get { return _childs.Count == 0; } }

            public void Add(JsonTocTreeNode node)
            {
                _childs[node.name] = node;
            }

            public JsonTocTreeNode Get(string name)
            {
                // OrderedDictionary returns null for a missing key, which tells the caller to
                // create the node.
                return _childs[name] as JsonTocTreeNode;
            }
        }

        #endregion
        #region TOC for draft document.

        /// <summary>
        /// Creates TOC as JSON string for specified <see cref="GrapeCity.QuaveRen.Document.DraftDocument"/>.
        /// </summary>
        /// <param name="streamProvider">Provider to create stream to store generated sheet content.</param>
        /// <param name="metadata">Draft document storing rendered report</param>
        /// <returns>New secondary stream filled with generated TOC fragment.</returns>
        public static StreamInfo CreateJsonStream(StreamProvider streamProvider, IMetadataDictionary metadata)
        {
            if (streamProvider == null) throw new ArgumentNullException("streamProvider");

            // Draft TOC entries live under the ".TOC" metadata key. Without that dictionary, no
            // stream is created.
            var toc = metadata.IfNotNull(m => m[".TOC"] as IMetadataDictionary);
            if (toc == null) return null;
            return CreateJsonStream(streamProvider, () => CreateTocJson(toc));
        }

        /// <summary>
        /// Extracts TOC from draft document bookmarks.
        /// </summary>
        /// <param name="bookmarks">Bookmarks dictionary of draft document metadata.</param>
        private static string CreateTocJson(IMetadataDictionaryEntry bookmarks)
        {
            // Returns null when there are no entries. The stream is already open by then, and
            // writing null adds no text.
            var tocJson = new
                {
                    name = "$root",
                    kids = ExtractBookmarks(bookmarks).ToArray()
                };

            //that is TOC hasn't items
            if (tocJson.kids.Length == 0) return null;

            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            return serializer.Serialize(tocJson);
        }

        /// <summary>
        /// Extracts TOC from draft document bookmarks.
        /// </summary>
        /// <param name="tocEntry">Dictionary key of draft document metadata.</param>
        private static IEnumerable<object> ExtractBookmarks(IMetadataDictionaryEntry tocEntry)
        {
            var bookmarks = tocEntry as IMetadataDictionary;
            if (bookmarks != null)
            {
                foreach (var bmk in bookmarks)
                {
                    var area = bmk.LayoutArea;
                    // Entries without a layout area are skipped together with their children.
                    if (area != null)
                    {
                        // Twips to inches, e.g. a Left of 2880 gives x = 2.0.
                        var x = area.Left / TwipsPerInch;
                        var y = area.Top / TwipsPerInch;
                        var width = area.Width / TwipsPerInch;
                        var height = area.Height / TwipsPerInch;
                        var kids = ExtractBookmarks(bmk).ToArray();

                        // The page number is converted to 0-based, as in the section-document TOC.
                        yield return new
                            {
                                name = bmk.Name,
                                page = bmk.LayoutArea.Page.PageNumber - 1,
                                location = new {x, y},
                                size = new {width, height},
                                kids,
                                isLeaf = kids.Length == 0
                            };
                    }
                }
            }
        }
        #endregion
        #region Auxiliary methods.
        private static StreamInfo CreateJsonStream(StreamProvider streamProvider, Func<string> getJson)
        {
            if (streamProvider == null) throw new ArgumentNullException("streamProvider");

            const string streamNameWithoutExt = "toc";
            // Every TOC goes to a secondary stream named "toc" with a .json extension.
            var secondaryStreamInfo = streamProvider.CreateSecondaryStream(streamNameWithoutExt, "application/json", "json");
            if (secondaryStreamInfo == null) throw new InvalidOperationException("Cannot create secondary stream.");
            var stream = secondaryStreamInfo.OpenStream();
            if (stream == null || !stream.CanWrite) throw new InvalidOperationException("Invalid stream.");
            using (stream)
            using (var writer = new StreamWriter(stream))
            {
                // The JSON is built only after the stream is opened. Disposing the writer also
                // disposes that stream.
                var json = getJson();
                writer.Write(json);
            }

            return secondaryStreamInfo;
        }
        #endregion
    }
}
